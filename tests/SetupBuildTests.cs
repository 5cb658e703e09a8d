using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

// WPF does not run off Windows, so these tests check what the build puts into Setup.exe for Main to load.
public class SetupBuildTests
{
    static readonly string Project = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/Setup.csproj"));
    static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

    // Builds Setup.exe into a fresh folder, so no earlier build's output is read, and loads it for its resources.
    static Assembly Build(params string[] properties)
    {
        var artifacts = Directory.CreateTempSubdirectory("setup-build-").FullName;
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var arg in new[] { "build", Project, "--artifacts-path", artifacts }.Concat(properties)) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, output);
        return Assembly.LoadFile(Path.Combine(artifacts, "bin", "Setup", "debug", "Setup.exe"));
    }

    static byte[] Bytes(Assembly exe, string name)
    {
        using var stream = exe.GetManifestResourceStream(name);
        Assert.True(stream != null, name + " is not embedded");
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    static string Text(Assembly exe, string name) => new StreamReader(new MemoryStream(Bytes(exe, name))).ReadToEnd();

    [Fact]
    public void PreviewBuildHoldsTheWindowThatMainLoads()
    {
        var exe = Build();
        // Main forces preview when no payload is embedded.
        Assert.Null(exe.GetManifestResourceStream("Payload.exe"));
        Assert.True(Version.TryParse(Text(exe, "VCVersion.txt").Trim(), out _));
        Assert.NotEmpty(Text(exe, "Logo.txt").Trim());

        var setup = Text(exe, "Setup.xaml");
        var window = XDocument.Parse(setup).Root!;
        Assert.Equal("Window", window.Name.LocalName);
        Assert.Null(window.Attribute(X + "Class")); // XamlReader.Load refuses it
        var named = window.DescendantsAndSelf().Where(e => e.Attribute(X + "Name") != null).ToDictionary(e => (string)e.Attribute(X + "Name")!);
        // Every element the code finds, with the type it casts to and the named element that holds it.
        foreach (var (name, type, holder) in new[] {
            ("TitleBar", "Grid", ""), ("Brand", "Canvas", "TitleBar"), ("Minimize", "Button", "TitleBar"), ("Close", "Button", "TitleBar"),
            ("Body", "Grid", ""), ("Heading", "TextBlock", "Body"), ("Description", "TextBlock", "Body"), ("Steps", "StackPanel", "Body"),
            ("Step0", "TextBlock", "Steps"), ("Step1", "TextBlock", "Steps"), ("Step2", "TextBlock", "Steps"), ("Progress", "ProgressBar", "Body"),
            ("Status", "TextBlock", "Body"), ("Action", "Button", "Body"), ("Footnote", "TextBlock", "Body") })
        {
            Assert.True(named.ContainsKey(name), name + " is missing");
            Assert.Equal(type, named[name].Name.LocalName);
            if (holder != "") Assert.Contains(named[holder], named[name].Ancestors());
        }

        // Color() casts fg and fg-2 to brushes; Setup.xaml's own keys must be there too.
        var theme = XDocument.Parse(Text(exe, "Theme.xaml")).Root!;
        Assert.Equal("ResourceDictionary", theme.Name.LocalName);
        var keys = theme.Elements().ToDictionary(e => (string?)e.Attribute(X + "Key") ?? "", e => e.Name.LocalName);
        Assert.EndsWith("Brush", keys.GetValueOrDefault("fg"));
        Assert.EndsWith("Brush", keys.GetValueOrDefault("fg-2"));
        foreach (Match use in Regex.Matches(setup, @"\{(?:Dynamic|Static)Resource ([^}\s]+)\}"))
            Assert.True(keys.ContainsKey(use.Groups[1].Value), use.Value + " is not in Theme.xaml");
    }

    [Fact]
    public void InstallerBuildCarriesPayloadAndRuntimeAsGiven()
    {
        var payload = Path.GetTempFileName();
        var vcRedist = Path.GetTempFileName();
        File.WriteAllBytes(payload, [0x4D, 0x5A, 1, 2, 3]);
        File.WriteAllBytes(vcRedist, [0x4D, 0x5A, 9, 8]);
        var exe = Build("-p:Payload=" + payload, "-p:VCRedist=" + vcRedist);
        Assert.Equal(File.ReadAllBytes(payload), Bytes(exe, "Payload.exe"));
        Assert.Equal(File.ReadAllBytes(vcRedist), Bytes(exe, "VCRedist.exe"));
    }
}
