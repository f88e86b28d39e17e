using System;
using System.Collections.Generic;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace GestorAvisos.Motor {
  /// <summary>Grabación de diagnóstico: captura «seg» segundos de cada salida
  /// de audio a un WAV para comprobar qué se está oyendo (o si en ninguna se
  /// oye nada).</summary>
  public static class Diagnostico {
    public static List<string> GrabarSalidas(int seg, string wav) {
      List<string> info = new List<string>();
      MMDeviceEnumerator en = new MMDeviceEnumerator();
      // Una captura por salida: grabando sólo la salida por defecto no se
      // sabe en cuál de ellas llega a sonar el audio.
      List<Tuple<WasapiLoopbackCapture, WaveFileWriter>> todas =
          new List<Tuple<WasapiLoopbackCapture, WaveFileWriter>>();
      int n = 0;
      foreach (MMDevice d in en.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)) {
        try {
          WasapiLoopbackCapture c = new WasapiLoopbackCapture(d);
          string carpeta = System.IO.Path.GetDirectoryName(wav);
          string baseN = System.IO.Path.GetFileNameWithoutExtension(wav);
          string ruta = System.IO.Path.Combine(carpeta, baseN + "-" + (n++) + ".wav");
          WaveFileWriter w;
          try { w = new WaveFileWriter(ruta, c.WaveFormat); } catch { c.Dispose(); throw; }
          c.DataAvailable += (s, e) => { lock (w) { w.Write(e.Buffer, 0, e.BytesRecorded); } };
          info.Add(ruta + " = " + d.FriendlyName + " | " + (c.WaveFormat == null ? "" : c.WaveFormat.ToString()));
          todas.Add(Tuple.Create(c, w));
        } catch (Exception ex) { info.Add("No se puede grabar " + d.FriendlyName + ": " + ex.Message); }
      }
      foreach (Tuple<WasapiLoopbackCapture, WaveFileWriter> t in todas) {
        try { t.Item1.StartRecording(); } catch (Exception ex) { info.Add("No se puede grabar " + t.Item2.Filename + ": " + ex.Message); }
      }
      Thread.Sleep(seg * 1000);
      foreach (Tuple<WasapiLoopbackCapture, WaveFileWriter> t in todas) {
        try { t.Item1.StopRecording(); } catch { }
      }
      Thread.Sleep(400);
      foreach (Tuple<WasapiLoopbackCapture, WaveFileWriter> t in todas) {
        lock (t.Item2) { t.Item2.Dispose(); }
        t.Item1.Dispose();
      }
      en.Dispose();
      return info;
    }
  }
}
