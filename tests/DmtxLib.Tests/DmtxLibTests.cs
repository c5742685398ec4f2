/*
 * Tests DmtxLib's command parsing, the code string it builds for each model, the SVG code file it
 * writes, and reading type and command back from that file's desc element. Each test instance gets
 * its own temp directory, which Dispose deletes, so no test sees another's files. ReadDesc writes
 * a minimal SVG with only a desc element and reads it back. Decode draws the file's rects and
 * decodes them with ZXing.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using DmtxLib;
using Xunit;
using ZXing;
using ZXing.Common;

public class DmtxLibTests : IDisposable
{
    const string Command = "F12,L3,D0.5,M300,T1,N4";
    readonly string dir = Directory.CreateTempSubdirectory("dmtx").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void ParsesCommandByFirstLetter()
    {
        // F appears twice and X is not one of these six parameters; the expected values show that
        // the later F12 replaces F1.
        var p = new ClassDatamatrixParams("F1,X9,L3,D0.5,M300,T1,N4,F12");
        Assert.Equal(new[] { "12", "3", "0.5", "300", "1", "4" }, new[] {
            p.CutFile.Value, p.LaserParameters.Value, p.Step.Value,
            p.MediaWidth.Value, p.WorkingMode.Value, p.CopiesToDo.Value });

        // Setting one part changes only that parameter, so CutFile keeps 12.
        p.SetParams("N7");
        Assert.Equal("7", p.CopiesToDo.Value);
        Assert.Equal("12", p.CutFile.Value);

        // An empty part between two commas makes parsing throw.
        Assert.ThrowsAny<Exception>(() => p.SetParams("F1,,L2"));
    }

    [Fact]
    public void BuildsCommandStringPerModelWithoutWriting()
    {
        var p = new ClassDatamatrixParams(Command);
        ClassDatamatrixImg taurus = FuncDmtx.CreateDatamatrixImage("DATAMATRIX", 600, p, FuncDmtx.TAURUS_MODEL);
        ClassDatamatrixImg gemini = FuncDmtx.CreateDatamatrixImage("QR CODE", 600, p, FuncDmtx.GEMINI_MODEL);

        Assert.Equal(("DATAMATRIX", Command), (taurus.TypeStr, taurus.Code));
        // For the gemini model the code is only the F part, so "F12" here, while taurus keeps the
        // whole command.
        Assert.Equal(("QR CODE", "F12"), (gemini.TypeStr, gemini.Code));
        Assert.Empty(Directory.GetFileSystemEntries(dir));
    }

    /// <summary>
    /// The expected width halves when dpi halves (600 gives 186, 300 gives 93), so the written size
    /// scales with dpi.
    /// </summary>
    [Theory]
    [InlineData("DATAMATRIX", BarcodeFormat.DATA_MATRIX, 600, 186)]
    [InlineData("QR CODE", BarcodeFormat.QR_CODE, 300, 93)]
    public void WritesScaledCodeFileThatDecodesToCommand(string type, BarcodeFormat format, int dpi, int width)
    {
        string path = Path.Combine(dir, "code.svg");
        FuncDmtx.CreateDatamatrixImage(type, dpi, new ClassDatamatrixParams(Command), FuncDmtx.TAURUS_MODEL, path);
        string svg = File.ReadAllText(path);

        // The desc holds the type, an underscore and the command, after a CRLF.
        Assert.Contains("<desc>\r\n" + type + "_" + Command + "</desc>", svg);
        Assert.Contains($" width=\"{width}\" height=\"{width}\" ", svg);

        Result result = Decode(svg, format);
        Assert.NotNull(result);
        Assert.Equal(format, result.BarcodeFormat);
        Assert.Equal(Command, result.Text);

        ClassDatamatrixImg read = FuncDmtx.ReadDatamatrix(path);
        Assert.Equal((type, Command), (read.TypeStr, read.Code));
    }

    [Fact]
    public void ReadsTypeAndCommandFromDesc()
    {
        // Only the first underscore splits type from code, so "cut_1" stays whole in the code.
        Assert.Equal(("QR CODE", "Fcut_1,L3"), ReadDesc("QR CODE_Fcut_1,L3"));
        // Without a type prefix the reader falls back to DATAMATRIX and keeps the whole text as
        // code.
        Assert.Equal(("DATAMATRIX", "F12,L3"), ReadDesc("F12,L3"));
    }

    [Fact]
    public void WriteFailuresNameTheirCause()
    {
        var p = new ClassDatamatrixParams(Command);
        var unwritable = Assert.Throws<Exception>(() =>
            FuncDmtx.CreateDatamatrixImage("DATAMATRIX", 600, p, FuncDmtx.TAURUS_MODEL, Path.Combine(dir, "no", "code.svg")));
        // Model 5 is rejected as an ArgumentException, which is wrapped like an I/O failure.
        var unknownModel = Assert.Throws<Exception>(() =>
            FuncDmtx.CreateDatamatrixImage("DATAMATRIX", 600, p, 5, Path.Combine(dir, "code.svg")));

        Assert.StartsWith("COULD NOT CREATE DATAMATRIX IMAGE: System.IO.DirectoryNotFoundException", unwritable.Message);
        Assert.StartsWith("COULD NOT CREATE DATAMATRIX IMAGE: System.ArgumentException", unknownModel.Message);
    }

    [Fact]
    public void ReadFailuresNameTheirCause()
    {
        var missing = Assert.Throws<Exception>(() => FuncDmtx.ReadDatamatrix(Path.Combine(dir, "none.svg")));
        var emptyDesc = Assert.Throws<Exception>(() => ReadDesc(""));
        string noDesc = Path.Combine(dir, "nodesc.svg");
        File.WriteAllText(noDesc, "<svg>\r\n</svg>");

        Assert.StartsWith("DATAMATRIX READ FAILED: System.IO.FileNotFoundException", missing.Message);
        Assert.StartsWith("DATAMATRIX READ FAILED: ", emptyDesc.Message);
        Assert.EndsWith("Empty code", emptyDesc.Message);
        // A file with no desc gives a bare "Empty code" message without the read prefix, unlike an
        // empty desc.
        Assert.Equal("Empty code", Assert.Throws<Exception>(() => FuncDmtx.ReadDatamatrix(noDesc)).Message);
    }

    (string, string) ReadDesc(string desc)
    {
        string path = Path.Combine(dir, "desc.svg");
        File.WriteAllText(path, "<svg>\r\n<desc>\r\n" + desc + "</desc>\r\n</svg>");
        ClassDatamatrixImg read = FuncDmtx.ReadDatamatrix(path);
        return (read.TypeStr, read.Code);
    }

    // Draws the file's rects, before their scale, into a gray grid with a white border and decodes it.
    static Result Decode(string svg, BarcodeFormat format)
    {
        // 300 pixels plus a 20-pixel border on each side gives a 340 by 340 grid, so the unscaled
        // rects must fit within 300.
        const int border = 20, size = 300 + 2 * border;
        byte[] gray = new byte[size * size];
        Array.Fill(gray, (byte)255);
        foreach (Match m in Regex.Matches(svg, "<rect [^>]*x=\"(\\d+)\" y=\"(\\d+)\" width=\"(\\d+)\" height=\"(\\d+)\""))
        {
            int x = int.Parse(m.Groups[1].Value), y = int.Parse(m.Groups[2].Value);
            int w = int.Parse(m.Groups[3].Value), h = int.Parse(m.Groups[4].Value);
            // Each row of a rect is filled black, shifted by the border on both axes.
            for (int row = y; row < y + h; row++)
                Array.Fill(gray, (byte)0, (row + border) * size + x + border, w);
        }
        var reader = new BarcodeReaderGeneric { Options = new DecodingOptions { PossibleFormats = new[] { format } } };
        return reader.Decode(new RGBLuminanceSource(gray, size, size, RGBLuminanceSource.BitmapFormat.Gray8));
    }
}
