/*
 * Shows an installer step that lists products as a tree of product, version, sub-version and file
 * nodes, where the user ticks files. The checked and installed state is kept in each ProductFile's
 * Flags dictionary under "IsChecked" and "IsInstalled", not in TreeNode.Checked. Because of that,
 * the tree draws its own checkboxes and tests clicks against them by hand. LoadData must run
 * first: it fills the tree and sets Products. Every later toggle passes Products to the installer
 * to decide whether Continue is enabled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PrinoDor.Installer.Lib;

namespace PrinoDor.Installer.UI
{
    public class ControlProducts : ControlBase
    {
        public IList<InstalledUnknownProduct> InstalledUnknownProducts { get; private set; }
        public IList<Product> Products { get; private set; }

        private Panel panelContent;
        private Panel panelTip;
        private TextBox textBoxInfo;
        private Panel panelToolbox;
        private GroupBox groupBoxProducts;
        private TreeViewEx treeViewProducts;
        private Button buttonUpdate;
        private Button buttonBack;
        /// <summary>
        /// Stays null with the parameterless constructor, and then CheckIfSomethingChanged always
        /// returns true, so Continue stays enabled.
        /// </summary>
        private Lib.Installer installer;

        public ControlProducts()
        {
        }

        public ControlProducts(Lib.Installer installer)
        {
            this.installer = installer;
        }

        /// <summary>
        /// Places the product tree in the space above an info strip and a toolbar, which holds Back
        /// on the left and Continue on the right. The tree draws node text itself and handles
        /// clicks through its DrawNode and NodeMouseClick handlers.
        /// </summary>
        public override void InitializeComponent()
        {
            base.InitializeComponent();

            this.panelContent = new System.Windows.Forms.Panel();
            this.groupBoxProducts = new System.Windows.Forms.GroupBox();
            this.treeViewProducts = new ControlProducts.TreeViewEx();
            this.panelTip = new System.Windows.Forms.Panel();
            this.textBoxInfo = new System.Windows.Forms.TextBox();
            this.panelToolbox = new System.Windows.Forms.Panel();
            this.buttonUpdate = new System.Windows.Forms.Button();
            buttonBack = new System.Windows.Forms.Button();
            this.mainPanel.SuspendLayout();
            this.panelContent.SuspendLayout();
            this.groupBoxProducts.SuspendLayout();
            this.panelTip.SuspendLayout();
            this.panelToolbox.SuspendLayout();
            this.SuspendLayout();
            // 
            // mainPanel
            // 
            this.mainPanel.Controls.Add(this.panelContent);
            this.mainPanel.Location = new System.Drawing.Point(298, 0);
            this.mainPanel.Size = new System.Drawing.Size(386, 361);

            // 
            // panelContent
            // 
            this.panelContent.Controls.Add(this.groupBoxProducts);
            this.panelContent.Controls.Add(this.panelTip);
            this.panelContent.Controls.Add(this.panelToolbox);
            this.panelContent.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelContent.Location = new System.Drawing.Point(0, 0);
            this.panelContent.Name = "panelContent";
            this.panelContent.Size = new System.Drawing.Size(386, 361);
            this.panelContent.TabIndex = 0;
            // 
            // groupBoxProducts
            // 
            this.groupBoxProducts.Controls.Add(this.treeViewProducts);
            this.groupBoxProducts.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupBoxProducts.Location = new System.Drawing.Point(0, 0);
            this.groupBoxProducts.Name = "groupBoxProducts";
            this.groupBoxProducts.Size = new System.Drawing.Size(240, 284);
            this.groupBoxProducts.TabIndex = 2;
            this.groupBoxProducts.TabStop = false;
            this.groupBoxProducts.Text = "Products";
            // 
            // treeViewProducts
            // 
            this.treeViewProducts.Dock = System.Windows.Forms.DockStyle.Fill;
            this.treeViewProducts.DrawMode = System.Windows.Forms.TreeViewDrawMode.OwnerDrawText;
            this.treeViewProducts.Location = new System.Drawing.Point(3, 16);
            this.treeViewProducts.Name = "treeViewProducts";
            this.treeViewProducts.Size = new System.Drawing.Size(234, 265);
            this.treeViewProducts.TabIndex = 0;
            this.treeViewProducts.DrawNode += new System.Windows.Forms.DrawTreeNodeEventHandler(this.treeViewProducts_DrawNode);
            this.treeViewProducts.NodeMouseClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.treeViewProducts_NodeMouseClick);
            this.treeViewProducts.HideSelection = false;
            // 
            // panelTip
            // 
            this.panelTip.Controls.Add(this.textBoxInfo);
            this.panelTip.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelTip.Location = new System.Drawing.Point(0, 284);
            this.panelTip.Name = "panelTip";
            this.panelTip.Size = new System.Drawing.Size(386, 55);
            this.panelTip.TabIndex = 1;
            panelTip.AutoScroll = true;
            textBoxInfo.Multiline = true;
            textBoxInfo.ReadOnly = true;
            textBoxInfo.BorderStyle = System.Windows.Forms.BorderStyle.None;
            textBoxInfo.BackColor = Color.LightYellow;
            // 
            // textBoxInfo
            textBoxInfo.Location = new System.Drawing.Point(6, 11);
            textBoxInfo.Name = "textBoxInfo";
            textBoxInfo.Size = new System.Drawing.Size(374, 33);
            textBoxInfo.TabIndex = 0;
            textBoxInfo.Text = "Green products are installed";
            textBoxInfo.Dock = System.Windows.Forms.DockStyle.Fill;
            textBoxInfo.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            textBoxInfo.Dock = System.Windows.Forms.DockStyle.Fill;
            textBoxInfo.Margin = new System.Windows.Forms.Padding(5, 5, 5, 5);
            textBoxInfo.BackColor = System.Drawing.Color.LightGray;
            textBoxInfo.ReadOnly = true;
            textBoxInfo.Multiline = true;
            textBoxInfo.Dock = System.Windows.Forms.DockStyle.Fill;
            textBoxInfo.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            textBoxInfo.TextAlign = System.Windows.Forms.HorizontalAlignment.Left;
            textBoxInfo.Padding = new System.Windows.Forms.Padding(8, 8, 8, 8);
            textBoxInfo.BorderStyle = System.Windows.Forms.BorderStyle.None;
            // 
            // panelToolbox
            // 
            this.panelToolbox.Controls.Add(this.buttonUpdate);
            this.panelToolbox.Controls.Add(buttonBack);
            this.panelToolbox.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelToolbox.Location = new System.Drawing.Point(0, 321);
            this.panelToolbox.Name = "panelToolbox";
            this.panelToolbox.Size = new System.Drawing.Size(386, 40);
            this.panelToolbox.TabIndex = 0;
            panelToolbox.Padding = new System.Windows.Forms.Padding(5);
            // 
            // buttonUpdate
            // 
            this.buttonUpdate.Location = new System.Drawing.Point(200, 10);
            this.buttonUpdate.Name = "buttonUpdate";
            this.buttonUpdate.Size = new System.Drawing.Size(75, 30);
            this.buttonUpdate.TabIndex = 0;
            this.buttonUpdate.Text = "Continue";
            this.buttonUpdate.UseVisualStyleBackColor = true;
            this.buttonUpdate.Click += new System.EventHandler(this.buttonUpdate_Click);
            buttonUpdate.Dock = System.Windows.Forms.DockStyle.Right;
            buttonUpdate.Margin = new System.Windows.Forms.Padding(0, 0, 10, 0);
            // 
            // buttonBack
            // 
            this.buttonBack.Location = new System.Drawing.Point(103, 8);
            this.buttonBack.Name = "buttonBack";
            this.buttonBack.Size = new System.Drawing.Size(71, 24);
            this.buttonBack.TabIndex = 0;
            this.buttonBack.Text = "Back";
            this.buttonBack.UseVisualStyleBackColor = true;
            buttonBack.Dock = System.Windows.Forms.DockStyle.Left;
            this.buttonBack.Click += new EventHandler(ButtonBack_Click);
            // 
            // FormProducts
            // 
            this.Name = "FormProducts";
            this.Controls.SetChildIndex(mainPanel, 0);
            mainPanel.ResumeLayout(false);
            panelContent.ResumeLayout(false);
            groupBoxProducts.ResumeLayout(false);
            panelTip.ResumeLayout(false);
            panelTip.PerformLayout();
            panelToolbox.ResumeLayout(false);
            Text = base.Text + " - Products";
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Continue only closes the step; the ticks stay in the ProductFile flags inside Products.
        /// </summary>
        private void buttonUpdate_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void ButtonBack_Click(object sender, EventArgs e)
        {
            Back();
        }

        /// <summary>
        /// Back is shown only when a back action is given; null hides it.
        /// </summary>
        public override void AttachEventToBack(Action act)
        {
            base.AttachEventToBack(act);
            buttonBack.Visible = act != null;
        }

        public override void SetBack(bool value)
        {
            buttonBack.Visible = value;
        }
        private void TreeViewProducts_AfterSelect(object sender, TreeViewEventArgs e)
        {
            treeViewProducts.Invalidate();
        }

        /// <summary>
        /// Clears the check on every node, depth-first. exceptNode is skipped together with its
        /// whole subtree, because the skip comes before the recursion.
        /// </summary>
        private void DeselectAllNodes(TreeNodeCollection nodes, TreeNode exceptNode = null)
        {
            foreach (TreeNode node in nodes)
            {
                if (node == exceptNode)
                {
                    continue;
                }
                if (node.Nodes.Count > 0)
                {
                    DeselectAllNodes(node.Nodes, exceptNode);
                }
                SetNodeChecked(node, false);
            }
        }

        /// <summary>
        /// Unticks file nodes that are neither .NET files nor installed, leaving exceptNode and its
        /// children alone. Only nodes that are currently checked are touched, so each unchanged
        /// node avoids a call to the installer.
        /// </summary>
        private void DeselectOtherPhpNodes(TreeNodeCollection nodes, TreeNode exceptNode)
        {
            foreach (TreeNode node in nodes)
            {
                if (node == exceptNode)
                {
                    continue;
                }
                if (node.Nodes.Count > 0)
                {
                    DeselectOtherPhpNodes(node.Nodes, exceptNode);
                }
                var pFile = node.Tag as ProductFile;
                if (pFile == null || Lib.Installer.IsDotNetFile(pFile) || IsNodeInstalled(node))
                {
                    continue;
                }

                if (IsNodeChecked(node))
                {
                    SetNodeChecked(node, false);
                }
            }
        }

        /// <summary>
        /// Toggles a file node only when the click lands in a 16-by-16 box at the node's left edge,
        /// one pixel down. For a node at X=40, Y=20 the hit area covers x 40 to 55 and y 21 to 36.
        /// Clicks on the text or on non-file nodes do nothing.
        /// </summary>
        private void treeViewProducts_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            TreeNode treeNode = e.Node;
            ProductFile pFile = treeNode.Tag as ProductFile;
            if (pFile == null)
            {
                return;
            }
            // Get checkbox image size based on drawing
            int checkBoxWidth = 16;
            // Check if the click was on the checkbox
            Rectangle checkBoxRect = new Rectangle(e.Node.Bounds.X, e.Node.Bounds.Y + 1, checkBoxWidth, 16);

            if (checkBoxRect.Contains(e.Location))
            {
                // Other files are cleared before this one flips, so afterwards no other
                // non-installed, non-.NET file stays ticked.
                if (!Lib.Installer.IsDotNetFile(pFile))
                {
                    DeselectOtherPhpNodes(treeViewProducts.Nodes, treeNode);
                }

                SetNodeChecked(treeNode, !IsNodeChecked(treeNode));
                treeViewProducts.Invalidate();
            }
        }

        /// <summary>
        /// A missing flag, a non-bool value or a node without a ProductFile tag reads as false;
        /// IsNodeInstalled follows the same rules.
        /// </summary>
        private bool IsNodeChecked(TreeNode node)
        {
            if (node.Tag is ProductFile pFile && pFile.Flags.TryGetValue("IsChecked", out var value) && value is bool boolValue)
            {
                return boolValue;
            }

            return false;
        }

        private bool IsNodeInstalled(TreeNode node)
        {
            if (node.Tag is ProductFile pFile && pFile.Flags.TryGetValue("IsInstalled", out var value) && value is bool boolValue)
            {
                return boolValue;
            }

            return false;
        }

        /// <summary>
        /// Writes the flag only for file nodes, but always recomputes Continue. That runs the
        /// installer's marking over all of Products on every call.
        /// </summary>
        private void SetNodeChecked(TreeNode node, bool value)
        {
            if (node.Tag is ProductFile pFile)
            {
                pFile.Flags["IsChecked"] = value;
            }

            buttonUpdate.Enabled = CheckIfSomethingChanged();
        }

        /// <summary>
        /// Draws a sky-blue fill when the node is selected. File nodes get a checkbox, then their
        /// text, on a yellow-green background if installed; other nodes get only the text. A file
        /// node whose bounds begin left of zero is not drawn.
        /// </summary>
        private void treeViewProducts_DrawNode(object sender, DrawTreeNodeEventArgs e)
        {
            TreeNode treeNode = e.Node;
            bool isFile = treeNode.Tag is ProductFile;

            Rectangle bounds = e.Bounds;
            bool isHighlighted = (e.State & TreeNodeStates.Selected) == TreeNodeStates.Selected;

            e.DrawDefault = false;

            var backgroundColor = System.Drawing.Color.LightSkyBlue;
            using (SolidBrush backgroundBrush = new SolidBrush(isHighlighted ? backgroundColor : System.Drawing.Color.White))
            {
                // Override any existing background
                if (isHighlighted)
                {
                    e.Graphics.FillRectangle(backgroundBrush, e.Bounds);
                }

                if (isFile)
                {
                    if (bounds.X < 0)
                        return;

                    // Draw the checkbox
                    CheckBoxRenderer.DrawCheckBox(e.Graphics, new System.Drawing.Point(bounds.X, bounds.Y + 1), IsNodeChecked(treeNode) ? System.Windows.Forms.VisualStyles.CheckBoxState.CheckedNormal : System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
                    
                    // The text starts this width plus 2, 14 pixels, right of the checkbox, which
                    // is narrower than the 16-pixel click area.
                    int checkBoxWidth = 12;

                    TextRenderer.DrawText(e.Graphics, treeNode.Text, treeViewProducts.Font, new System.Drawing.Point(bounds.X + checkBoxWidth + 2, bounds.Y), treeViewProducts.ForeColor, IsNodeInstalled(treeNode) ? System.Drawing.Color.YellowGreen : isHighlighted ? backgroundColor : System.Drawing.Color.White);
                }
                else
                {
                    TextRenderer.DrawText(e.Graphics, treeNode.Text, treeViewProducts.Font, bounds, treeViewProducts.ForeColor, isHighlighted ? backgroundColor : System.Drawing.Color.White);
                }
            }
        }

        /// <summary>
        /// Rebuilds the tree, then stores both lists; unknownInstalledProducts must not be null
        /// because Count is read. The info line joins the unknown folders with commas, e.g. folders
        /// A and B end it with "Another php is in A,B".
        /// </summary>
        public void LoadData(IList<Product> products, IList<InstalledUnknownProduct> unknownInstalledProducts)
        {
            treeViewProducts.Nodes.Clear();
            foreach (var product in products)
            {
                AddProduct(product);
            }

            Products = products;
            InstalledUnknownProducts = unknownInstalledProducts;

            if (InstalledUnknownProducts.Count > 0)
            {
                textBoxInfo.Text = "Green products are installed. Another php is in " + string.Join(",", unknownInstalledProducts.Select(p => p.Folder));
            }
            else
                textBoxInfo.Text = "Green products are installed";

            buttonUpdate.Enabled = CheckIfSomethingChanged();
        }

        /// <summary>
        /// Product nodes have no tag, and file nodes carry the ProductFile that checking and
        /// drawing read. Version and product nodes are always expanded. A sub-version is expanded
        /// only if one of its files is installed or checked. The product label falls back from
        /// Title to Name.
        /// </summary>
        private void AddProduct(Product product)
        {
            if (product == null)
            {
                return;
            }
            var productNode = new TreeNode(product.Title ?? product.Name) { Tag = null };
            if (product.Versions != null && product.Versions.Count > 0)
            {
                for (int i = 0; i < product.Versions.Count; i++)
                {
                    var version = product.Versions[i];
                    var versionNode = new TreeNode(version.Version) { Tag = version, ToolTipText = version.Version };

                    foreach (var sversion in version.SubVersions)
                    {
                        var sversionNode = new TreeNode(sversion.Version) { Tag = sversion, ToolTipText = sversion.Version };
                        foreach (var sfile in sversion.Files)
                        {
                            var sfileNode = new TreeNode(sfile.Name) { Tag = sfile, ToolTipText = sfile.RelativePath ?? sfile.Name };
                            if (IsNodeInstalled(sfileNode) || IsNodeChecked(sfileNode))
                            {
                                sversionNode.Expand();
                            }
                            sversionNode.Nodes.Add(sfileNode);
                        }
                        versionNode.Nodes.Add(sversionNode);
                    }
                    versionNode.Expand();
                    productNode.Nodes.Add(versionNode);
                }
            }
            productNode.Expand();
            treeViewProducts.Nodes.Add(productNode);
        }

        /// <summary>
        /// Returns false only when an installer exists and its marking finds nothing to install or
        /// uninstall.
        /// </summary>
        private bool CheckIfSomethingChanged()
        {
            if (installer != null)
            {
                var markResult = installer.MarkInstallFiles(Products);

                if (markResult.MustUninstallCount == 0 && markResult.MustInstallCount == 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Repaints after every vertical or horizontal scroll message, so the owner-drawn nodes are
        /// drawn again at their new positions.
        /// </summary>
        public class TreeViewEx : TreeView
        {
            private const int WM_VSCROLL = 0x115;
            private const int WM_HSCROLL = 0x114;

            protected override void WndProc(ref Message m)
            {
                base.WndProc(ref m);

                if (m.Msg == WM_VSCROLL || m.Msg == WM_HSCROLL)
                {
                    this.Invalidate(); 
                }
            }

        }
    }
}
