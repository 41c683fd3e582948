using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class InstallFolderTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this runs before every test. Directory.Delete
    /// clears a normal install. File.Delete removes the plain file that
    /// InstallFailureReturnsToStep1WithRedError puts at that path, and does nothing when no such
    /// file exists.
    /// </summary>
    protected InstallFolderTests()
    {
        if (Directory.Exists(Wizard.Dir)) Directory.Delete(Wizard.Dir, true);
        File.Delete(Wizard.Dir);
    }
}

public class WithoutServerTests : InstallFolderTests
{
    [Fact]
    public void StartPurgesOldSourceFilesReadsOldConfigAndOpensAtStep1()
    {
        // Of these files, the test expects only config.json and keep.txt to survive startup: the
        // .py, .pyw and .bak files are purged, and the old device id and token are read before
        // step 1 shows.
        Wizard.OldInstall("{\"device_id\": \"DEV_0LD\", \"api_token\": \"tok-old\"}", "main.py", "agent/tray.pyw", "agent/lib/util.py.bak", "ui.pyw.bak", "agent/keep.txt");
        using (Wizard w = new Wizard())
        {
            Assert.Equal(new[] { "agent/config.json", "agent/keep.txt" },
                Directory.GetFiles(Wizard.Dir, "*", SearchOption.AllDirectories).Select(f => f.Substring(Wizard.Dir.Length + 1)).OrderBy(f => f));
            Assert.Equal(1, w.Field<int>("currentStep"));
            Assert.Equal("", w.Text("txtShopId"));
            Assert.Equal("", w.Text("txtPassword"));
            Assert.Equal("Main Counter PC (" + Environment.MachineName + ")", w.Text("txtDevName"));
            Assert.Equal("DEV_0LD", w.Field<string>("existingDeviceId"));
            Assert.Equal("tok-old", w.Field<string>("existingApiToken"));
        }
    }

    [Fact]
    public void VerifyWithNoServerSaysItCannotConnect()
    {
        using (Wizard w = new Wizard())
        {
            w.Type("txtShopId", "SHOP_62CA0D");
            w.Type("txtPassword", "demo");
            w.Click("btnAction");
            Assert.Contains("Unable to connect to the server", w.MessageBoxText());
            Assert.True(w.Ui(() => w.Field<TextBox>("txtShopId").Enabled));
        }
    }

    [Fact]
    public void TitleBarPressLeavesWindowOpenAndCancelClosesIt()
    {
        using (Wizard w = new Wizard())
        {
            Panel title = w.Field<Panel>("pnlTitleBar");
            MethodInfo onMouseDown = typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance);
            // Calls the protected OnMouseDown through reflection to simulate a left press at (100,
            // 10) on the title bar, which must not close the window.
            w.Ui(() => onMouseDown.Invoke(title, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 100, 10, 0) }));
            Assert.False(w.Closed);
            w.Click("btnCancel");
            // Closed turns true only when the UI thread has left SetupForm.Main.
            Wizard.Until(() => w.Closed);
        }
    }
}

/// <summary>
/// IClassFixture starts one Server.exe before the first test of this class and kills it after the
/// last.
/// </summary>
public class WithServerTests : InstallFolderTests, IClassFixture<ServerStandIn>
{
    // SHOP_9E7B21's password in the server stand-in's shops.csv.
    const string QuotedPassword = "say \"hi\"\\now";

    static Dictionary<string, object> Config()
    {
        // Parsing the JSON unescapes the strings, so the tests can compare quotes and backslashes
        // exactly.
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Wizard.Config));
    }

    [Fact]
    public void VerifyWarnsOfEmptyShopIdThenOfEmptyPassword()
    {
        using (Wizard w = new Wizard())
        {
            // Each MessageBoxText call closes one box and waits for its loop to end, so the second
            // click does not land inside the first box.
            w.Click("btnAction");
            Assert.Equal("Shop ID Required: Please enter your Shop ID / Shop Code.", w.MessageBoxText());
            w.Type("txtShopId", "SHOP_62CA0D");
            w.Click("btnAction");
            Assert.Equal("Password Required: Please enter your Shopkeeper Password.", w.MessageBoxText());
            Assert.Equal(1, w.Field<int>("currentStep"));
        }
    }

    [Fact]
    public void WrongPasswordShowsServerErrorAndStaysAtStep1()
    {
        using (Wizard w = new Wizard())
        {
            w.Type("txtShopId", "shop_62ca0d");
            w.Type("txtPassword", "wrong");
            w.Click("btnAction");
            Assert.Contains("Wrong password for shop SHOP_62CA0D.", w.MessageBoxText());
            Assert.Equal(1, w.Field<int>("currentStep"));
            Assert.True(w.Ui(() => new[] { "txtShopId", "txtPassword", "txtDevName", "btnAction", "btnCancel" }.All(c => w.Field<Control>(c).Enabled)));
            // A failed verify must not create the install folder.
            Assert.False(Directory.Exists(Wizard.Dir));
        }
    }

    [Fact]
    public void InstallRegistersWritesConfigAndEndsAtStep3()
    {
        string oldConfig = "{\"shop_code\": \"SHOP_OLD\", \"api_token\": \"tok-old\"}";
        Wizard.OldInstall(oldConfig, "agent/legacy.py");
        using (Wizard w = new Wizard())
        {
            w.Type("txtShopId", "shop_9e7b21");
            w.Type("txtPassword", QuotedPassword);
            // Quotes and backslashes in the password and device name check that the JSON the form
            // sends and writes is escaped and reads back intact.
            w.Type("txtDevName", "Front \"Desk\" \\1");
            w.Click("btnAction");
            Wizard.Until(() => w.Field<int>("currentStep") == 3);
            Assert.Equal("🏪 Connected Shop: SHOP_9E7B21", w.Text("lblShopSuccess"));

            Dictionary<string, object> config = Config();
            Assert.Equal("http://127.0.0.1:8000", config["server_url"]);
            Assert.Equal("SHOP_9E7B21", config["shop_code"]);
            Assert.Equal(QuotedPassword, config["password"]);
            Assert.Equal("Front \"Desk\" \\1", config["device_name"]);
            string deviceId = (string)config["device_id"];
            Assert.Matches("^DEV_[0-9A-F]{12}$", deviceId);
            Assert.Equal(Register(deviceId), config["api_token"]);
            Assert.Equal(oldConfig, File.ReadAllText(Wizard.Config + ".bak"));
            Assert.False(File.Exists(Path.Combine(Wizard.Dir, "agent", "legacy.py")));
            Assert.True(File.Exists(Path.Combine(Wizard.Dir, "RendaZa.exe")));

            // At step 3 the action button finishes and closes the window.
            w.Click("btnAction");
            Wizard.Until(() => w.Closed);
        }
    }

    // The token the server gives this device on registering again: the one it gave the first time.
    static string Register(string deviceId)
    {
        using (WebClient wc = new WebClient())
        {
            string reply = wc.UploadString("http://127.0.0.1:8000/api/agent/device/register", "{\"shop_code\":\"SHOP_62CA0D\",\"password\":\"demo\",\"device_name\":\"Front Desk\",\"device_id\":\"" + deviceId + "\"}");
            return Regex.Match(reply, "\"token\": \"([^\"]+)\"").Groups[1].Value;
        }
    }

    [Fact]
    public void InstallFailureReturnsToStep1WithRedError()
    {
        // A file at the install path makes creating the folder fail, so the install step reports
        // an error. Its parent folder must exist before the file can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(Wizard.Dir));
        File.WriteAllText(Wizard.Dir, "a file where the install folder goes");
        using (Wizard w = new Wizard())
        {
            w.Type("txtShopId", "SHOP_62CA0D");
            w.Type("txtPassword", "demo");
            w.Click("btnAction");
            Wizard.Until(() => w.Text("lblStatus").StartsWith("Error: "));
            Assert.Equal(1, w.Field<int>("currentStep"));
            Assert.Equal(Color.Red, w.Ui(() => w.Field<Label>("lblStatus").ForeColor));
            Assert.True(w.Ui(() => w.Field<Button>("btnAction").Enabled));
        }
    }

    [Fact]
    public void SilentInstallTakesOldConfigWritesVersionAndExits()
    {
        // The C# escapes leave JSON escapes in the file, so the decoded password equals
        // QuotedPassword.
        Wizard.OldInstall("{\"shop_code\": \"SHOP_9E7B21\", \"password\": \"say \\\"hi\\\"\\\\now\", \"device_name\": \"Back Office\", \"api_token\": \"tok-old\"}");
        // Runs the real Setup.exe from the test output folder. The test expects it to keep the old
        // token and write the version without its leading v.
        Process setup = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.exe"), "/silent /version:v4.0.1") { UseShellExecute = false });
        // The process must exit within 60 seconds.
        Assert.True(setup.WaitForExit(60000));

        Dictionary<string, object> config = Config();
        Assert.Equal("SHOP_9E7B21", config["shop_code"]);
        Assert.Equal(QuotedPassword, config["password"]);
        Assert.Equal("tok-old", config["api_token"]);
        Assert.Equal("4.0.1", File.ReadAllText(Path.Combine(Wizard.Dir, "agent", "version.txt")));
    }
}
