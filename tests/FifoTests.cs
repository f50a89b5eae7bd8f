/*
 * Checks Fifo's queueing, mixing, dropping and byte export. Each test fills a queue through Com,
 * which pins a float array so Write can copy from its address.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using SomDaJanela;
using Xunit;

public class FifoTests
{
    static Fifo Com(params float[] amostras)
    {
        Fifo fifo = new Fifo();
        GCHandle fixo = GCHandle.Alloc(amostras, GCHandleType.Pinned);
        try { fifo.Write(fixo.AddrOfPinnedObject(), amostras.Length / 2); }
        finally { fixo.Free(); }
        return fifo;
    }

    [Fact]
    public void MisturaOsMaisAntigosNoBlocoETiraOsDaFila()
    {
        // The queue now holds 1..6 and then the silent frame 0,0. The first mix adds 1,2,3,4 to
        // the tens, and the second adds 5,6,0,0, so 11,12 become 16,18.
        Fifo fifo = Com(1, 2, 3, 4, 5, 6);
        fifo.Write(IntPtr.Zero, 1);
        float[] mix = { 10, 10, 10, 10 };

        fifo.MixInto(mix, 2);

        Assert.Equal(new float[] { 11, 12, 13, 14 }, mix);
        Assert.Equal(2, fifo.Frames);
        fifo.MixInto(mix, 2);
        Assert.Equal(new float[] { 16, 18, 13, 14 }, mix);
    }

    [Fact]
    public void FilaCurtaMisturaSoOQueTem()
    {
        // Only one frame is queued, so mixing two frames changes only mix[0] and mix[1].
        Fifo fifo = Com(1, 1);
        float[] mix = new float[4];

        fifo.MixInto(mix, 2);

        Assert.Equal(new float[] { 1, 1, 0, 0 }, mix);
        Assert.Equal(0, fifo.Frames);
    }

    [Fact]
    public void DescartaOsMaisAntigos()
    {
        Fifo fifo = Com(1, 2, 3, 4, 5, 6);

        fifo.Drop(2);

        float[] mix = new float[2];
        fifo.MixInto(mix, 1);
        Assert.Equal(new float[] { 5, 6 }, mix);
    }

    [Fact]
    public void TakeBytesTrocaOBufferPequenoEEsvaziaAFila()
    {
        Fifo fifo = Com(0.5f, -1, 2, 3);
        byte[] buffer = new byte[4];

        int bytes = fifo.TakeBytes(ref buffer);

        // Two frames are 4 floats of 4 bytes each, so the 4-byte buffer is replaced by a 16-byte
        // one.
        Assert.Equal(16, bytes);
        Assert.Equal(new float[] { 0.5f, -1, 2, 3 }, new[] { 0, 4, 8, 12 }.Select(i => BitConverter.ToSingle(buffer, i)));
        Assert.Equal(0, fifo.Frames);
    }
}
