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
}
