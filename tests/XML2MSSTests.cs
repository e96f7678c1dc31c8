using System;
using System.IO;
using Xunit;

public class XML2MSSTests
{
    [Fact]
    public void JournalOfAStoreRegisterLandsInItsFolder()
    {
        string sRoot = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        JournaalSequence js = new JournaalSequence();
        JournaalHeader jh = new JournaalHeader();
        jh.nFil = 7;
        jh.nKassa = 2;
        jh.nBon = 42;
        js.Add(jh);
        js.Add(new JournaalEinde());
        js.Write(sRoot);
        js.Write(sRoot);

        byte[] ab = File.ReadAllBytes(Path.Combine(sRoot, "K9100702", "VRK0702.DC"));
        Assert.Equal(2 * (21 + 1), ab.Length);
        Assert.Equal((byte)'H', ab[0]);
        Assert.Equal((byte)'X', ab[21]);
        Directory.Delete(sRoot, true);
    }
}
