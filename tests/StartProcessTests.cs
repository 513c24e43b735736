/*
 * Runs the built StartProcess.exe under mono as a child process, driving it with a batch file or
 * with command-line arguments. It then checks what the program leaves behind: copied files, the
 * request line seen by a loopback listener, registry values as Mono writes them to values.xml, and
 * log text. Run sets the environment so that the registry, home folder and proxy settings all stay
 * inside the per-test temp folder. RunBatch writes batch.txt and then calls Run, and Value reads a
 * stored registry value back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

// Each test writes its batch file in a temp folder and starts the built program under Mono,
// with the registry (HKLM under MONO_REGISTRY_PATH, HKCU under $HOME/.mono/registry) kept in that folder.
public class StartProcessTests : IDisposable
{
    /// <summary>
    /// Computed once for all tests by walking up from the test output folder until an ancestor
    /// holds src/StartProcess.csproj, so the Debug net48 build must exist beforehand. If no
    /// ancestor holds it, d becomes null past the root and the walk throws.
    /// </summary>
    static readonly string ProgramDir = FindProgramDir();
    /// <summary>
    /// xUnit makes a new instance per test, so every test gets a fresh, empty folder.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("startprocess-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    static string FindProgramDir()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "src", "StartProcess.csproj"))) d = d.Parent!;
        return Path.Combine(d.FullName, "src", "bin", "Debug", "net48");
    }

    int Run(params string[] args)
    {
        // The working directory is the temp folder, so relative names in batch lines and arguments
        // resolve there.
        var start = new ProcessStartInfo("mono") { WorkingDirectory = dir };
        start.ArgumentList.Add(Path.Combine(ProgramDir, "StartProcess.exe"));
        foreach (var a in args) start.ArgumentList.Add(a);
        start.Environment["MONO_IOMAP"] = "all";
        start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(dir, "reg");
        start.Environment["HOME"] = dir;
        // Removing the proxy variables sends the URL requests straight to the loopback listener.
        foreach (var v in new[] { "http_proxy", "HTTP_PROXY", "all_proxy", "ALL_PROXY" }) start.Environment.Remove(v);
        using var p = Process.Start(start)!;
        // A program that hangs fails the test after 60 seconds instead of blocking the run.
        Assert.True(p.WaitForExit(60000), "StartProcess did not end");
        return p.ExitCode;
    }

    int RunBatch(params string[] lines)
    {
        File.WriteAllLines(Path.Combine(dir, "batch.txt"), lines);
        return Run("batch.txt");
    }

    string Text(string name) => File.ReadAllText(Path.Combine(dir, name));

    // A value as Mono stores it: <value name=".." type="..">..</value> in the key's values.xml.
    XElement Value(string keyFolder, string name)
    {
        var doc = XDocument.Load(Path.Combine(dir, keyFolder, "values.xml"));
        // Single throws when the value is absent or written twice, so a missing write fails the
        // test here.
        return doc.Root!.Elements("value").Single(e => (string?)e.Attribute("name") == name);
    }

    // A one-shot HTTP server on 127.0.0.1 that answers 200 and hands back the request line.
    static (int Port, Task<string> RequestLine) Listen()
    {
        // Port 0 lets the system choose a free port, which is read back from LocalEndpoint after
        // Start.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var requestLine = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            var first = (await reader.ReadLineAsync())!;
            // Discards the header lines up to the blank line that ends the request head; a null at
            // end of stream also stops the loop.
            while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
            var answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
            await stream.WriteAsync(answer);
            // Only one request is served, because the listener stops after answering.
            listener.Stop();
            return first;
        });
        return (((IPEndPoint)listener.LocalEndpoint).Port, requestLine);
    }

    [Fact]
    public void Batch_copies_files_skips_comments_and_goes_on_after_a_failed_copy()
    {
        File.WriteAllText(Path.Combine(dir, "a.txt"), "new");
        File.WriteAllText(Path.Combine(dir, "b.txt"), "old");

        // Exit code 0 is expected even though one COPY names a missing file. Quoted and bare
        // names, a lowercase command, a comment line and a blank line are all accepted.
        Assert.Equal(0, RunBatch(
            "COPY,\"a.txt\",\"b.txt\"",
            "// XCOPY,a.txt,skipped.txt",
            "",
            "COPY,missing.txt,d.txt",
            "xcopy,a.txt,c.txt"));

        // b.txt held "old" before the run, so this shows that COPY overwrites an existing file.
        Assert.Equal("new", Text("b.txt"));
        Assert.Equal("new", Text("c.txt"));
        Assert.False(File.Exists(Path.Combine(dir, "d.txt")));
    }

    [Fact]
    public async Task Url_line_sends_a_get_for_its_path()
    {
        var (port, requestLine) = Listen();

        // The exit code is ignored; only the request line that reached the listener is checked.
        RunBatch($"URL,http://127.0.0.1:{port}/ping?id=7");

        Assert.Equal("GET /ping?id=7 HTTP/1.1", await requestLine.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void Regedit_stores_each_kind_and_an_unknown_kind_as_string()
    {
        File.WriteAllText(Path.Combine(dir, "lines.txt"), "one\r\ntwo");
        const string key = "REGEDIT,HKEY_CURRENT_USER\\Software\\Test,";

        RunBatch(
            key + "X,MultiString,missing.txt", // logged, and the next lines still run
            key + "S,String,text",
            key + "D,DWord,42",
            key + "Q,QWord,5000000000",
            key + "E,ExpandString,%PATH%\\bin",
            key + "M,MultiString,lines.txt",
            key + "B,Binary,0aff10",
            key + "U,Other,plain");

        string Stored(string name)
        {
            var value = Value(".mono/registry/CurrentUser/software/test", name);
            var strings = value.Elements("string").Select(e => e.Value);
            // A MultiString is stored as child string elements, joined here with "|"; other kinds
            // use the element text. For example, M from "one\r\ntwo" gives "string-array one|two".
            return $"{value.Attribute("type")!.Value} {(strings.Any() ? string.Join("|", strings) : value.Value)}";
        }
        // The hex text 0aff10 becomes the bytes 0x0a 0xff 0x10, which Mono stores in base64 as
        // "Cv8Q". The key folder is lowercased, and the unknown kind Other is stored as a string.
        Assert.Equal(
            new[] { "string text", "int 42", "qword 5000000000", "expand %PATH%\\bin", "string-array one|two", "bytearray " + Convert.ToBase64String(new byte[] { 0x0a, 0xff, 0x10 }), "string plain" },
            new[] { "S", "D", "Q", "E", "M", "B", "U" }.Select(Stored));
    }

    [Theory]
    [InlineData(false, "reg/LocalMachine/software/test", "C:\\Program Files\\App", "C:\\Windows\\System32\\x.dll")]
    [InlineData(true, "reg/LocalMachine/software/wow6432node/test", "C:\\Program Files (x86)\\App", "C:\\Windows\\SysWOW64\\x.dll")]
    public void Regedit_2_redirects_only_on_the_64_bit_layout(bool layout64, string folder, string path, string library)
    {
        // Creating this folder in the working directory is how the test presents the 64-bit
        // layout. In that layout the key moves under wow6432node, Program Files becomes Program
        // Files (x86), and System32 becomes SysWOW64.
        if (layout64) Directory.CreateDirectory(Path.Combine(dir, "C:\\Program Files (x86)"));

        RunBatch(
            "REGEDIT_2,HKEY_LOCAL_MACHINE\\SOFTWARE\\Test,Path,String,C:\\Program Files\\App",
            "REGEDIT_2,HKEY_LOCAL_MACHINE\\SOFTWARE\\Test,Library,String,C:\\Windows\\System32\\x.dll");

        Assert.Equal(path, Value(folder, "Path").Value);
        Assert.Equal(library, Value(folder, "Library").Value);
    }

    [Fact]
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public void Other_lines_start_a_program_and_wait_for_it()
    {
        // The script sleeps before writing, so the COPY after it finds w.txt only if the program
        // waited for the script to end.
        File.WriteAllText(Path.Combine(dir, "step.sh"), "#!/bin/sh\nsleep 0.5\necho w > w.txt\n");
        File.SetUnixFileMode(Path.Combine(dir, "step.sh"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        RunBatch(
            "sh,-c \"sleep 0.5; echo v > v.txt\"",
            "COPY,v.txt,v2.txt",
            "./step.sh",
            "COPY,w.txt,w2.txt");

        Assert.Equal("v\n", Text("v2.txt"));
        Assert.Equal("w\n", Text("w2.txt"));
    }

    [Theory]
    [InlineData(false, "reg/LocalMachine/software/ixtatorlink/asfontclient")]
    [InlineData(true, "reg/LocalMachine/software/wow6432node/ixtatorlink/asfontclient")]
    public void No_argument_runs_the_batch_file_named_in_the_registry(bool layout64, string folder)
    {
        if (layout64) Directory.CreateDirectory(Path.Combine(dir, "C:\\Program Files (x86)"));
        File.WriteAllText(Path.Combine(dir, "a.txt"), "data");
        File.WriteAllText(Path.Combine(dir, "named.txt"), "COPY,a.txt,b.txt\n");
        // Writes by hand, in Mono's values.xml format, the value that the program reads when it
        // gets no arguments.
        var key = Directory.CreateDirectory(Path.Combine(dir, folder));
        new XElement("values", new XElement("value", new XAttribute("name", "BatchFileName"), new XAttribute("type", "string"),
            Path.Combine(dir, "named.txt"))).Save(Path.Combine(key.FullName, "values.xml"));

        Assert.Equal(0, Run());

        Assert.Equal("data", Text("b.txt"));
    }

    [Fact]
    public void Two_arguments_copy_the_first_file_to_the_second()
    {
        File.WriteAllText(Path.Combine(dir, "source.txt"), "payload");

        Assert.Equal(0, Run("source.txt", "result.txt"));

        Assert.Equal("payload", Text("result.txt"));
    }

    [Fact]
    public async Task Only_Debug_txt_logs_the_lines_the_response_and_a_failed_program()
    {
        var (port, requestLine) = Listen();
        var missing = "no-such-program-" + Guid.NewGuid().ToString("N");
        // The log lives beside the exe and is shared across runs, so only text appended after its
        // earlier length is examined.
        var log = Path.Combine(ProgramDir, "Log", "Batch" + DateTime.Now.ToString("yyyyMMdd") + ".txt");
        var before = File.Exists(log) ? File.ReadAllText(log).Length : 0;
        File.WriteAllLines(Path.Combine(dir, "Debug.txt"), new[] { $"URL,http://127.0.0.1:{port}/debug", missing });

        // An ordinary batch file is run first; its comment line must not appear in the log.
        RunBatch("// not logged " + missing);
        Assert.Equal(0, Run("Debug.txt"));

        await requestLine.WaitAsync(TimeSpan.FromSeconds(10));
        var written = File.ReadAllText(log).Substring(before);
        Assert.Contains($"(URL,http://127.0.0.1:{port}/debug)", written);
        Assert.Contains("Response : 200", written);
        // Searching from the missing program's logged line ties the exception to that line.
        var afterMissing = written.Substring(written.IndexOf($"({missing})", StringComparison.Ordinal));
        Assert.Contains("[RunProcess Exception]", afterMissing);
        Assert.DoesNotContain("not logged", written);
    }

    [Fact]
    public void A_missing_batch_file_ends_with_0_and_runs_nothing()
    {
        // A missing batch file still exits with 0 and leaves the working folder empty, with no
        // registry, home or output files.
        Assert.Equal(0, Run("missing.txt"));

        Assert.Empty(Directory.GetFileSystemEntries(dir));
    }
}
