using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class InstallFolderTests
{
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
            w.Ui(() => onMouseDown.Invoke(title, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 100, 10, 0) }));
            Assert.False(w.Closed);
            w.Click("btnCancel");
            Wizard.Until(() => w.Closed);
        }
    }
}

public class WithServerTests : InstallFolderTests, IClassFixture<ServerStandIn>
{
    [Fact]
    public void VerifyWarnsOfEmptyShopIdThenOfEmptyPassword()
    {
        using (Wizard w = new Wizard())
        {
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
            w.Type("txtShopId", "shop_62ca0d");
            w.Type("txtPassword", "demo");
            w.Type("txtDevName", "Front Desk");
            w.Click("btnAction");
            Wizard.Until(() => w.Field<int>("currentStep") == 3);
            Assert.Equal("🏪 Connected Shop: SHOP_62CA0D", w.Text("lblShopSuccess"));

            string config = File.ReadAllText(Wizard.Config);
            Assert.Contains("\"server_url\": \"http://127.0.0.1:8000\"", config);
            Assert.Contains("\"shop_code\": \"SHOP_62CA0D\"", config);
            Assert.Contains("\"device_name\": \"Front Desk\"", config);
            string deviceId = Regex.Match(config, "\"device_id\": \"(DEV_[0-9A-F]{12})\"").Groups[1].Value;
            Assert.NotEmpty(deviceId);
            Assert.Contains("\"api_token\": \"" + Register(deviceId) + "\"", config);
            Assert.Equal(oldConfig, File.ReadAllText(Wizard.Config + ".bak"));
            Assert.False(File.Exists(Path.Combine(Wizard.Dir, "agent", "legacy.py")));
            Assert.True(File.Exists(Path.Combine(Wizard.Dir, "RendaZa.exe")));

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
        Wizard.OldInstall("{\"shop_code\": \"SHOP_A1B2C3\", \"password\": \"counter42\", \"device_name\": \"Back Office\", \"api_token\": \"tok-old\"}");
        Process setup = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.exe"), "/silent /version:v4.0.1") { UseShellExecute = false });
        Assert.True(setup.WaitForExit(60000));

        string config = File.ReadAllText(Wizard.Config);
        Assert.Contains("\"shop_code\": \"SHOP_A1B2C3\"", config);
        Assert.Contains("\"password\": \"counter42\"", config);
        Assert.Contains("\"api_token\": \"tok-old\"", config);
        Assert.Equal("4.0.1", File.ReadAllText(Path.Combine(Wizard.Dir, "agent", "version.txt")));
    }
}
