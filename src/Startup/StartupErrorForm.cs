/*
 * A fixed-size startup error dialog that shows a title, the full failure message and a short hint.
 * It uses the Midnight colours and the embedded window icon.
 */
using System.Drawing;
using System.Windows.Forms;
using Bribetro.LostArkManager.UI;

namespace Bribetro.LostArkManager.Startup
{
    internal sealed class StartupErrorForm : Form
    {
        internal StartupErrorForm(string message)
        {
            Text = "BRIBETRO LOST ARK 管理器 — 启动错误";
            StartPosition = FormStartPosition.CenterScreen;
            // Layout rectangles are given at 96 DPI and scaled to the actual display DPI.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            ClientSize = new Size(680, 260);
            // Setting the minimum and maximum to the same size stops the user from resizing the
            // window.
            MinimumSize = new Size(680, 260);
            MaximumSize = new Size(680, 260);
            BackColor = MidnightColors.Base;
            ForeColor = MidnightColors.Text;
            Icon = EmbeddedAssets.WindowIcon;

            Label title = new Label();
            title.Text = "管理器无法启动";
            title.Font = Typography.Chrome(14F);
            title.ForeColor = MidnightColors.Text;
            title.Bounds = new Rectangle(30, 28, 620, 32);
            Controls.Add(title);

            // A read-only, borderless TextBox lets the user select and copy the message. The
            // vertical scrollbar shows text that does not fit the 102-pixel-high area.
            TextBox text = new TextBox();
            text.Text = message;
            text.Multiline = true;
            text.ReadOnly = true;
            text.BorderStyle = BorderStyle.None;
            text.ScrollBars = ScrollBars.Vertical;
            // The size is in pixels (GraphicsUnit.Pixel), so this font is not measured in points
            // like the other fonts.
            text.Font = new Font(Typography.ChromeFamily, 12F, FontStyle.Regular, GraphicsUnit.Pixel);
            text.ForeColor = MidnightColors.Soft;
            text.BackColor = MidnightColors.Base;
            text.Bounds = new Rectangle(30, 76, 620, 102);
            text.AccessibleName = "启动失败的完整说明";
            Controls.Add(text);

            Label hint = new Label();
            hint.Text = "请检查文件是否完整，然后重新打开程序。";
            hint.Font = Typography.Chrome(8F);
            hint.ForeColor = MidnightColors.Rose;
            hint.Bounds = new Rectangle(30, 188, 620, 24);
            Controls.Add(hint);
        }
    }
}
