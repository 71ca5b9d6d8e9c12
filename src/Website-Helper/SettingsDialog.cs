/*
 * Builds one label and text field per application setting at runtime, sorted by name. When Save is
 * clicked, it writes every field's text back into Properties.Settings.Default, saves, and closes.
 * Each field is named after its setting, which is how the save step knows where each value goes.
 */
using MaterialSkin;
using MaterialSkin.Controls;
using System;
using System.Configuration;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace WebsiteHelper
{
    /// <summary>Shows the application settings (Properties.Settings.Default), lets the user change them and saves them.</summary>
    public class SettingsDialog : MaterialForm
    {
        public SettingsDialog()
        {
            MaterialSkinManager.Instance.AddFormToManage(this);
            Text = "Settings";
            StartPosition = FormStartPosition.CenterParent;

            // The variable by is the top of the next row: rows start at 80 and step by 30. With
            // three settings, by ends at 170, the button sits at 180, and the client area is 220
            // high.
            int by = 80;
            foreach (SettingsProperty setting in Properties.Settings.Default.Properties.Cast<SettingsProperty>().OrderBy(x => x.Name))
            {
                Controls.Add(new MaterialLabel { Text = $"{setting.Name}: ", Size = new Size(200, 20), TextAlign = ContentAlignment.MiddleRight, Location = new Point(10, by), BackColor = Color.White });
                // The cast expects every setting to hold a string; a setting of another type
                // throws InvalidCastException while the dialog is built.
                Controls.Add(new MaterialSingleLineTextField { Name = setting.Name, Text = (string)Properties.Settings.Default[setting.Name], Size = new Size(500, 20), Location = new Point(220, by), BackColor = Color.White });
                by += 30;
            }

            var saveButton = new MaterialRaisedButton { Text = "Save", Primary = true, Size = new Size(200, 30), Location = new Point(520, by + 10) };
            saveButton.Click += SaveButton_Click;
            Controls.Add(saveButton);
            ClientSize = new Size(740, by + 50);
        }

        private void SaveButton_Click(object sender, EventArgs e)
        {
            foreach (var field in Controls.OfType<MaterialSingleLineTextField>()) Properties.Settings.Default[field.Name] = field.Text;
            Properties.Settings.Default.Save();
            Close();
        }
    }
}
