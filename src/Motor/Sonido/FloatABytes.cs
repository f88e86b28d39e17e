/*
 * Turns a float sample source into a byte wave provider. It reads floats into a reused buffer and
 * copies their raw bytes out, and it reports its source's format.
 */
using System;
using NAudio.Wave;

namespace GestorAvisos.Motor.Sonido
{
    public class FloatABytes : IWaveProvider
    {
        readonly ISampleProvider origen;
        float[] f = new float[0];

        public FloatABytes(ISampleProvider origen) { this.origen = origen; }

        public WaveFormat WaveFormat { get { return origen.WaveFormat; } }

        public int Read(byte[] buffer, int offset, int count)
        {
            // Each 32-bit float sample takes four bytes, so a request for 10 bytes reads 2 samples
            // and returns 8, and the leftover bytes are left unwritten.
            int muestras = count / 4;
            if (f.Length < muestras) f = new float[muestras];
            int n = origen.Read(f, 0, muestras);
            Buffer.BlockCopy(f, 0, buffer, offset, n * 4);
            return n * 4;
        }
    }
}
