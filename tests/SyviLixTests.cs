using System;
using SyviLix;
using Xunit;

public class SyviLixTests
{
    [Fact]
    public void CompressedTextComesBack()
    {
        string text = "Grüße; 12.50; 2026-12-13";
        Assert.Equal(text, GenericTool.Decompress(GenericTool.Compress(text)));
    }
}
