/*
 * Places an icon in the system tray whose double-click and context menu call Thyme.Instance to
 * open the main window, open the control panel, quit or check for updates. The icon subscribes to
 * Thyme.ThymeIsQuitting so it is disposed on shutdown.
 */
using System;
using System.Windows;
using System.Windows.Forms;

namespace ThymeApp.UI
{
    class ThymeNotifyIcon
    {
        NotifyIcon notifyIcon;

        public ThymeNotifyIcon()
        {
            notifyIcon = new NotifyIcon();

            notifyIcon.DoubleClick += new EventHandler((object s, EventArgs args) =>
            {
                Thyme.Instance.ActivateThyme();
            });

            notifyIcon.Icon = Thyme.Images.ThymeIcon;
            notifyIcon.Visible = true;

            notifyIcon.ContextMenuStrip = new ContextMenuStrip();
            notifyIcon.ContextMenuStrip.Items.Add("Open Thyme").Click += new EventHandler((object s, EventArgs e) =>
            {
                Thyme.Instance.ActivateThyme();
            });
            notifyIcon.ContextMenuStrip.Items.Add("Open ControlPanel").Click += new EventHandler((object s, EventArgs e) =>
            {
                Thyme.Instance.OpenControlPanel();
            });
            notifyIcon.ContextMenuStrip.Items.Add("Quit").Click += new EventHandler((object s, EventArgs e) =>
            {
                Thyme.Instance.QuitThyme();
            }); ;
            // Same arguments as the control panel's update button.
            notifyIcon.ContextMenuStrip.Items.Add("Check for updates").Click += new EventHandler((object s, EventArgs e) => 
            {
                Thyme.Instance.CheckAndUpdate(false, false);
            });

            //Add the clean up method of the icon to the quit thyme event
            Thyme.ThymeIsQuitting += OnThymeIsQuitting;
        }

        /// <summary>
        /// Disposing the NotifyIcon removes it from the notification area.
        /// </summary>
        public void OnThymeIsQuitting()
        {
            notifyIcon.Dispose();
            notifyIcon = null;
        }
    }
}
