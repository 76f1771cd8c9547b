using System;
using System.Collections.Generic;
using System.IO;
using Host;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace UltimateQOL.Tests
{
    public sealed class PanelTests
    {
        readonly ITestOutputHelper o;
        public PanelTests(ITestOutputHelper o) { this.o = o; }

        [Fact]
        public void Explore()
        {
            Loaded.Ensure();
            Input.PressKey(KeyCode.F3);
            HostSession.Frames(2);
            o.WriteLine("open " + ConfigPanel.IsOpen);
            foreach (var c in GuiLog.Controls) o.WriteLine(c.Kind + " | " + c.Text);
            File.WriteAllLines("/tmp/paneltest-gui.txt", GuiLog.Controls.ConvertAll(c => c.Kind + " | " + c.Text));
            ConfigPanel.Close();
        }
    }
}
