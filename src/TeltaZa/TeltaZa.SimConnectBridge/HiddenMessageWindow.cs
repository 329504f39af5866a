/*
 * Keeps an invisible, off-screen window alive so its handle can receive messages; each message
 * goes to the bridge service before normal form handling.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TeltaZa.SimConnectBridge;

internal sealed class HiddenMessageWindow : Form
{
    private readonly SimConnectService _bridge;

    public HiddenMessageWindow(SimConnectService bridge)
    {
        _bridge = bridge;
        ShowInTaskbar = false;
        WindowState = FormWindowState.Minimized;
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        StartPosition = FormStartPosition.Manual;
        Location = new Point(-32000, -32000);
        Size = new Size(1, 1);
        // Creates the handle now, because the timer passes it for connection before the form is
        // shown.
        CreateHandle();
    }

    protected override void WndProc(ref Message m)
    {
        _bridge.HandleWindowMessage(m.Msg);
        base.WndProc(ref m);
    }
}
