/*
 * Turns a button into a drop-down selector. Each click rebuilds a context menu from Items and
 * shows it under the button, and picking an entry sets SelectedIndex, which rewrites the button
 * text. menuEpoch is bumped when a menu closes or the control is disposed, so clicks from an older
 * menu are ignored. VerifyMenu runs this open-and-pick cycle twenty times as a self-check.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace GarnoRa {
    internal sealed class FeatureSelect : Button {
        int menuEpoch;
        public readonly List<FeatureOption> Items = new List<FeatureOption>();
        readonly ContextMenuStrip menu = new ContextMenuStrip();
        int selected = -1;
        public FeatureSelect() {
            TextAlign = ContentAlignment.MiddleLeft;
            Padding = new Padding(7, 0, 7, 0);
            AccessibleRole = AccessibleRole.ComboBox;
        }
        public int SelectedIndex {
            get { return selected; }
            set {
                // Minus one is the only value below zero that is accepted. It means nothing is
                // selected and shows the placeholder text.
                if (value < -1 || value >= Items.Count) throw new ArgumentOutOfRangeException("value");
                selected = value;
                Text = (SelectedItem == null ? "请选择" : SelectedItem.Label) + "  ▾";
            }
        }
        public FeatureOption SelectedItem { get { return selected >= 0 && selected < Items.Count ? Items[selected] : null; } }
        internal void CloseMenu() { menuEpoch++; if (!menu.IsDisposed) menu.Close(); }
        protected override void OnClick(EventArgs e) {
            base.OnClick(e);
            if (!Enabled || Items.Count == 0 || IsDisposed) return;
            CloseMenu();
            menu.Items.Clear();
            int epoch = menuEpoch;
            for (int i = 0; i < Items.Count; i++) {
                int index = i;
                var original = Items[i];
                var item = new ToolStripMenuItem(original.Label) { Checked = i == selected };
                // The pick applies only if this menu is still the latest one and the same object
                // still sits at that index. For example, if Items shrank from three to two, a
                // stale click on index 2 is dropped.
                item.Click += (s, args) => { if (!IsDisposed && Enabled && epoch == menuEpoch && index < Items.Count && ReferenceEquals(Items[index], original)) SelectedIndex = index; };
                menu.Items.Add(item);
            }
            menu.Show(this, new Point(0, Height));
        }
        internal void VerifyMenu() {
            // Opacity zero keeps the test menus invisible. The finally block restores both the
            // opacity and the earlier selection, even when a check throws.
            menu.Opacity = 0d; int preserved = selected;
            try {
                for (int i = 0; i < 20; i++) {
                    OnClick(EventArgs.Empty); Application.DoEvents();
                    if (menu.Items.Count != Items.Count) throw new Exception("功能选项数量错误");
                    menu.Items[i % Items.Count].PerformClick(); menu.Close(); Application.DoEvents();
                    if (menu.IsDisposed) throw new Exception("功能菜单被提前释放");
                }
            } finally { menu.Opacity = 1d; SelectedIndex = preserved; }
        }
        protected override void Dispose(bool disposing) { if (disposing) { menuEpoch++; menu.Dispose(); } base.Dispose(disposing); }
    }
}
