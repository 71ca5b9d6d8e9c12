// Stand-in for MaterialSkin (not served here): the manager, colour scheme, borderless form and controls that Start.cs uses,
// built on WinForms' own controls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using MaterialSkin.Controls;

namespace MaterialSkin
{
    public enum Primary { Blue500 = 0x2196F3, Blue800 = 0x1565C0, Blue900 = 0x0D47A1 }
    public enum Accent { Blue200 = 0x90CAF9 }
    public enum TextShade { BLACK = 0x212121 }
    public enum MouseState { HOVER }

    public class ColorScheme
    {
        public readonly Color PrimaryColor, DarkPrimaryColor, TextColor;

        /// <summary>
        /// lightPrimary and accent are ignored here, so only three colours exist, unlike
        /// MaterialSkin's scheme, which also keeps light primary and accent colours.
        /// </summary>
        public ColorScheme(Primary primary, Primary darkPrimary, Primary lightPrimary, Accent accent, TextShade textShade)
        {
            PrimaryColor = Color.FromArgb(255, Color.FromArgb((int)primary));
            DarkPrimaryColor = Color.FromArgb(255, Color.FromArgb((int)darkPrimary));
            TextColor = Color.FromArgb(255, Color.FromArgb((int)textShade));
        }
    }

    public class MaterialSkinManager
    {
        public enum Themes { LIGHT }

        private readonly List<MaterialForm> forms = new List<MaterialForm>();
        private Themes theme;
        private ColorScheme colorScheme;

        public static MaterialSkinManager Instance { get; } = new MaterialSkinManager();

        public Themes Theme { get => theme; set { theme = value; Apply(); } }
        public ColorScheme ColorScheme { get => colorScheme; set { colorScheme = value; Apply(); } }

        public void AddFormToManage(MaterialForm form)
        {
            forms.Add(form);
            form.FormClosed += (sender, e) => forms.Remove(form);
            Apply();
        }

        private void Apply()
        {
            foreach (var form in forms)
            {
                form.BackColor = Color.White;
                form.Invalidate();
            }
        }
    }
}

namespace MaterialSkin.Controls
{
    /// <summary>A borderless form that draws its own header: a status bar with the close button and an action bar with the title.</summary>
    public class MaterialForm : Form
    {
        private const int StatusBarHeight = 24, HeaderHeight = 64;
        /// <summary>
        /// Only a close button is drawn and handled, and dragging the header does not move the
        /// form. MaterialSkin's form also has minimize and maximize buttons and moves when its
        /// header is dragged.
        /// </summary>
        private Rectangle CloseButton => new Rectangle(Width - 40, 0, 40, StatusBarHeight);

        public MaterialForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            DoubleBuffered = true;
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (CloseButton.Contains(e.Location)) Close();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var scheme = MaterialSkinManager.Instance.ColorScheme;
            using (var statusBar = new SolidBrush(scheme?.DarkPrimaryColor ?? Color.DimGray))
            using (var header = new SolidBrush(scheme?.PrimaryColor ?? Color.Gray))
            using (var text = new SolidBrush(Color.White))
            using (var titleFont = new Font(Font.FontFamily, 12F))
            {
                e.Graphics.FillRectangle(statusBar, 0, 0, Width, StatusBarHeight);
                e.Graphics.FillRectangle(header, 0, StatusBarHeight, Width, HeaderHeight - StatusBarHeight);
                e.Graphics.DrawString("X", Font, text, CloseButton, new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
                e.Graphics.DrawString(Text, titleFont, text, new Rectangle(14, StatusBarHeight, Width - 28, HeaderHeight - StatusBarHeight), new StringFormat { LineAlignment = StringAlignment.Center });
            }
        }
    }

    public class MaterialRaisedButton : Button
    {
        /// <summary>
        /// Depth and MouseState are stored but change nothing here, and colours are set once when
        /// the control is created, whereas MaterialSkin's button paints itself.
        /// </summary>
        public int Depth { get; set; }
        public MouseState MouseState { get; set; }
        public bool Primary { get; set; }

        protected override void OnCreateControl()
        {
            base.OnCreateControl();
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            var scheme = MaterialSkinManager.Instance.ColorScheme;
            if (Primary && scheme != null)
            {
                BackColor = scheme.PrimaryColor;
                ForeColor = scheme.TextColor;
            }
        }
    }

    public class MaterialFlatButton : Button
    {
        public MaterialFlatButton()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
        }
    }

    public class MaterialLabel : Label
    {
        public int Depth { get; set; }
    }

    public class MaterialCheckBox : CheckBox { }

    public class MaterialRadioButton : RadioButton { }

    /// <summary>The text box inside a MaterialSingleLineTextField: its events are the field's.</summary>
    public class BaseTextBox : TextBox { }

    public class MaterialSingleLineTextField : Control
    {
        private readonly BaseTextBox baseTextBox = new BaseTextBox { BorderStyle = BorderStyle.None, Dock = DockStyle.Top };

        public MaterialSingleLineTextField()
        {
            Controls.Add(baseTextBox);
        }

        public override string Text { get => baseTextBox.Text; set => baseTextBox.Text = value; }
        public bool UseSystemPasswordChar { get => baseTextBox.UseSystemPasswordChar; set => baseTextBox.UseSystemPasswordChar = value; }
        public new event EventHandler TextChanged { add => baseTextBox.TextChanged += value; remove => baseTextBox.TextChanged -= value; }
        public new event KeyEventHandler KeyDown { add => baseTextBox.KeyDown += value; remove => baseTextBox.KeyDown -= value; }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            baseTextBox.BackColor = BackColor;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var line = new SolidBrush(MaterialSkinManager.Instance.ColorScheme?.PrimaryColor ?? Color.Gray))
                e.Graphics.FillRectangle(line, 0, Height - 1, Width, 1);
        }
    }
}
