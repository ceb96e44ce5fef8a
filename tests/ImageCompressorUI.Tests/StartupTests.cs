/*
 * Checks that showing the window asks for the component exactly once, and that cancelling leaves a
 * retry status, a note and an execute button reading 执行.
 */
using System.Windows.Forms;
using Xunit;

namespace ImageCompressorUI.Tests
{
    public class StartupTests
    {
        [Fact]
        public void ShownWindowAsksForTheComponentAndACancelLeavesItNotReady()
        {
            int asked = 0;
            using (var window = new Window(Window.TempDirectory(), Window.TempDirectory(), () => { asked++; return DialogResult.Cancel; }))
            {
                Assert.Equal(1, asked);
                Assert.Equal("组件未就绪 · 点击执行重试", window.Status);
                Assert.StartsWith("尚未准备组件", window.Note);
                Assert.Equal("执行", window.Field<RoundedButton>("executeButton").Text);
            }
        }
    }
}
