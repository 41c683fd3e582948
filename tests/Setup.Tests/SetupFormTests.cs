using System;
using System.IO;
using System.Linq;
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
}
