/*
 * Tests a schema validator in two ways: by calling its private static ValidateFile through
 * reflection on files in a temporary folder made for each instance, and by running the assembly's
 * entry point in a child process. Each instance writes a schema in which element a holds any
 * number of int b elements. ValidateFile returns true when it reported something and false for a
 * valid file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

public class FormValidatorTests : IDisposable
{
    private const string Schema = "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'><xs:element name='a'><xs:complexType><xs:sequence><xs:element name='b' type='xs:int' maxOccurs='unbounded'/></xs:sequence></xs:complexType></xs:element></xs:schema>";
    private readonly string sDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private static readonly Type tForm = typeof(ZaldeNo.FormValidator);

    public FormValidatorTests()
    {
        Directory.CreateDirectory(sDir);
        File.WriteAllText(Path.Combine(sDir, "schema.xsd"), Schema);
    }

    public void Dispose()
    {
        // nFoutCountMax is static, so without this reset the limit of 1 set by
        // MaximumErrorCountStopsTheRead would carry over and cut later tests short.
        tForm.GetField("nFoutCountMax", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, int.MaxValue);
        Directory.Delete(sDir, true);
    }

    private string Data(string sName, string sXml)
    {
        string sPath = Path.Combine(sDir, sName);
        File.WriteAllText(sPath, sXml);
        return sPath;
    }

    private bool Validate(string sXml, string sXsd, string sErr)
    {
        MethodInfo mi = tForm.GetMethod("ValidateFile", BindingFlags.NonPublic | BindingFlags.Static);
        // The two trailing arguments are passed as false and null, and the boxed bool the method
        // returns is unboxed.
        return (bool)mi.Invoke(null, new object[] { sXml, sXsd, sErr, false, null });
    }

    [Fact]
    public void InvalidFileGivesErrorFileValidFileNone()
    {
        string sErr = Path.Combine(sDir, "errors.txt");
        // Both x and y fail the int type, which gives two Severity: Error lines. The missing
        // schema-not-found warning shows that the schema was applied to element a.
        Assert.True(Validate(Data("bad.xml", "<a><b>1</b><b>x</b><b>y</b></a>"), Path.Combine(sDir, "schema.xsd"), sErr));
        string[] asLines = File.ReadAllLines(sErr);
        Assert.Equal(2, Array.FindAll(asLines, s => s == "Severity: Error").Length);
        Assert.DoesNotContain(asLines, s => s.Contains("Could not find schema information"));

        string sErr2 = Path.Combine(sDir, "errors2.txt");
        // A valid file returns false and creates no error file at all.
        Assert.False(Validate(Data("good.xml", "<a><b>1</b><b>2</b></a>"), Path.Combine(sDir, "schema.xsd"), sErr2));
        Assert.False(File.Exists(sErr2));
    }

    [Fact]
    public void MissingDataOrSchemaFileIsReported()
    {
        string sErr = Path.Combine(sDir, "errors.txt");
        string sMissing = Path.Combine(sDir, "missing.xml");
        // Both calls write to one error file, so it keeps the first message and gets the second
        // appended below it.
        Assert.True(Validate(sMissing, Path.Combine(sDir, "schema.xsd"), sErr));
        Assert.True(Validate(Data("good.xml", "<a/>"), Path.Combine(sDir, "missing.xsd"), sErr));
        string[] asLines = File.ReadAllLines(sErr);
        Assert.Equal("Inputfile " + sMissing + " does not exist.", asLines[0]);
        Assert.StartsWith("Schemafile ", asLines[1]);
    }

    [Fact]
    public void SchemaThatDoesNotLoadStopsBeforeReading()
    {
        string sErr = Path.Combine(sDir, "errors.txt");
        string sXsd = Data("broken.xsd", "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'><xs:element name='a' type='xs:nothing'/></xs:schema>");
        // Referencing an undefined type makes schema compilation fail. This is reported under its
        // own heading before the data file is read.
        Assert.True(Validate(Data("good.xml", "<a/>"), sXsd, sErr));
        Assert.Equal("******** Schema exception ***********", File.ReadAllLines(sErr)[0]);
    }

    [Fact]
    public void MaximumErrorCountStopsTheRead()
    {
        // With the limit at 1, only the first of the three bad values is reported.
        tForm.GetField("nFoutCountMax", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 1);
        string sErr = Path.Combine(sDir, "errors.txt");
        Assert.True(Validate(Data("bad.xml", "<a><b>x</b><b>y</b><b>z</b></a>"), Path.Combine(sDir, "schema.xsd"), sErr));
        Assert.Single(Array.FindAll(File.ReadAllLines(sErr), s => s == "Severity: Error"));
    }

    [Fact]
    public void CommandLineStartsANewErrorFile()
    {
        string sErr = Path.Combine(sDir, "errors.txt");
        // The old content shows whether the run replaces the file or appends to it.
        File.WriteAllText(sErr, "old errors");
        // Main sets up visual styles first, so it runs on a display of its own.
        ProcessStartInfo psi = new ProcessStartInfo("xvfb-run", string.Format("-a mono \"{0}\" \"{1}\" \"{2}\" \"{3}\"",
            tForm.Assembly.Location, Data("bad.xml", "<a><b>x</b></a>"), Path.Combine(sDir, "schema.xsd"), sErr));
        // Redirecting output requires UseShellExecute to be false. The -a option lets xvfb-run
        // pick a free display number.
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        using (Process p = Process.Start(psi))
        {
            // Standard output is read to its end before WaitForExit, so the child never stalls on
            // a full pipe.
            Assert.Equal("Errors found. See " + sErr, p.StandardOutput.ReadToEnd().Trim());
            p.WaitForExit();
        }
        // The file now starts with the validation header, so the old text is gone.
        Assert.Equal("******** Validation Error ***********", File.ReadAllLines(sErr)[0]);
    }
}
