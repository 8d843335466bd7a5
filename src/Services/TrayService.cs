/*
 * Shows a notification-area icon whose menu and double-click call the callbacks passed to
 * Initialize: Configurazione and a double-click call onConfigure, and Chiudi calls onExit.
 * Initialize does nothing while the icon exists. Dispose releases the icon and the menu and clears
 * both fields, so a later Initialize builds them again.
 */
using System.Drawing;
using System.IO;
using Forms = System.Windows.Forms;

namespace MivaVel.Services;

public sealed class TrayService : IDisposable
{
    private Forms.NotifyIcon? _icon;
    private Forms.ContextMenuStrip? _menu;

    public void Initialize(Action onConfigure, Action onExit)
    {
        // Guards against a second call adding another tray icon and menu.
        if (_icon is not null)
        {
            return;
        }

        _menu = new Forms.ContextMenuStrip();

        var configItem = new Forms.ToolStripMenuItem("Configurazione");
        configItem.Click += (_, _) => onConfigure();

        var closeItem = new Forms.ToolStripMenuItem("Chiudi");
        closeItem.Click += (_, _) => onExit();

        _menu.Items.Add(configItem);
        _menu.Items.Add(new Forms.ToolStripSeparator());
        _menu.Items.Add(closeItem);

        _icon = new Forms.NotifyIcon
        {
            Text = "MivaVel",
            Icon = LoadIcon(),
            ContextMenuStrip = _menu,
            Visible = true
        };

        // A double-click does the same as the Configurazione menu item.
        _icon.DoubleClick += (_, _) => onConfigure();
    }

    /// <summary>
    /// Tries the executable's own icon, then RENVEVIO.ico beside it, then the stock application
    /// icon, so an icon is always returned.
    /// </summary>
    private static Icon LoadIcon()
    {
        var exePath = Path.Combine(AppContext.BaseDirectory, "MivaVel.exe");
        if (File.Exists(exePath))
        {
            var fromExe = Icon.ExtractAssociatedIcon(exePath);
            if (fromExe is not null)
            {
                return fromExe;
            }
        }

        var icoPath = Path.Combine(AppContext.BaseDirectory, "RENVEVIO.ico");
        if (File.Exists(icoPath))
        {
            return new Icon(icoPath);
        }

        return SystemIcons.Application;
    }

    public void Dispose()
    {
        if (_icon is not null)
        {
            // The icon is hidden before it is disposed so that it is taken out of the notification
            // area.
            _icon.Visible = false;
            _icon.Dispose();
            _icon = null;
        }

        if (_menu is not null)
        {
            _menu.Dispose();
            _menu = null;
        }
    }
}
