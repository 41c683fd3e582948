/*
 * Runs SetupForm.Main on a background STA thread so a test can drive the real window from outside.
 * Field reads private members by reflection. Ui, Text and Type marshal reads and writes onto the
 * UI thread with Invoke, while Click posts with BeginInvoke so a modal box opened by the click
 * doesn't block the test. Until polls for about a minute; the constructor, MessageBoxText and
 * Dispose all wait through it. ServerStandIn starts and stops the server process shared by
 * WithServerTests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TorriLor;

// The setup window as Main starts it, on a UI thread of its own.
class Wizard : IDisposable
{
    public static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "RendaZa");
    public static readonly string Config = Path.Combine(Dir, "agent", "config.json");

    public readonly SetupForm Form;
    readonly Thread ui;

    public Wizard()
    {
        ui = new Thread(() => SetupForm.Main(new string[0]));
        // Windows Forms needs a single-threaded apartment. Making the thread a background thread
        // keeps a hung window from holding the test process open.
        ui.SetApartmentState(ApartmentState.STA);
        ui.IsBackground = true;
        ui.Start();
        // Waiting for a created handle makes Invoke and BeginInvoke usable as soon as the
        // constructor returns.
        Form = WaitFor(() => Application.OpenForms.OfType<SetupForm>().FirstOrDefault(f => f.IsHandleCreated));
    }

    public static void Until(Func<bool> condition)
    {
        // Checks up to 600 times, 100 ms apart (about one minute), then once more before throwing
        // TimeoutException.
        for (int i = 0; i < 600 && !condition(); i++) Thread.Sleep(100);
        if (!condition()) throw new TimeoutException();
    }

    public static T WaitFor<T>(Func<T> probe) where T : class
    {
        T value = null;
        // Keeps the last probe result, so the value that ended the wait is the one returned.
        Until(() => (value = probe()) != null);
        return value;
    }

    // An old install: agent/config.json with the given text, and the given empty files.
    public static void OldInstall(string config, params string[] files)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Config));
        File.WriteAllText(Config, config);
        foreach (string f in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Dir, f)));
            File.WriteAllText(Path.Combine(Dir, f), "");
        }
    }

    public T Field<T>(string name)
    {
        // Only fetches the field's value. Reading or changing a control's properties must still go
        // through Ui.
        return (T)typeof(SetupForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
    }

    public T Ui<T>(Func<T> read)
    {
        return (T)Form.Invoke(read);
    }

    public string Text(string control)
    {
        return Ui(() => Field<Control>(control).Text);
    }

    public void Type(string box, string text)
    {
        Ui(() => Field<TextBox>(box).Text = text);
    }

    public void Click(string button)
    {
        // Posts the click without waiting, because a click that opens a message box would
        // otherwise block the test thread until the box closes.
        Form.BeginInvoke((Action)(() => Field<Button>(button).PerformClick()));
    }

    // Waits for a message box, closes it and returns "caption: text" once the box's own message loop has ended.
    public string MessageBoxText()
    {
        // The message box is taken to be any visible open form other than the wizard.
        Form box = WaitFor(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form && f.Visible));
        string text = box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
        box.Invoke((Action)box.Close);
        // Counts RunLoop frames on the UI thread's stack. A count of one means the box's nested
        // loop has unwound and only the window's own loop remains.
        Until(() => Ui(() => new StackTrace().GetFrames().Count(f => f.GetMethod().Name == "RunLoop")) == 1);
        return text;
    }

    public bool Closed
    {
        get { return !ui.IsAlive; }
    }

    public void Dispose()
    {
        // Posts the close without waiting, then waits for the UI thread to end, so this window is
        // gone before the next test searches Application.OpenForms.
        if (!Closed) Form.BeginInvoke((Action)Form.Close);
        Until(() => Closed);
    }
}

// The print-agent server stand-in from stubs/Server, on http://127.0.0.1:8000.
public class ServerStandIn : IDisposable
{
    /// <summary>
    /// Starts from the test output folder as soon as the fixture is built.
    /// </summary>
    readonly Process server = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Server.exe")) { UseShellExecute = false });

    public ServerStandIn()
    {
        // The server counts as ready once a TCP connect to port 8000 succeeds; until then the
        // connect throws SocketException.
        Wizard.Until(() =>
        {
            try { new TcpClient("127.0.0.1", 8000).Close(); return true; }
            catch (SocketException) { return false; }
        });
    }

    public void Dispose()
    {
        server.Kill();
        // Waiting for exit after Kill frees port 8000 before the next class's fixture binds it.
        server.WaitForExit();
    }
}
