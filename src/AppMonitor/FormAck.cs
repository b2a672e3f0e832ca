/*
 * Shows a confirmation dialog for one scheme-linkage request and sends the operator's allow or
 * deny answer back through MapMonitor. The constructor only stores the packet; FormAck_Load parses
 * it with ReadByte and ReadString to fill the name, the prompt text and the action list. A packet
 * that ends after the prompt text makes the dialog informational, with only Close enabled;
 * otherwise Close stays disabled until Allow or Deny sends a reply. m_isAck gates FormAck_Closing,
 * which either refuses to close or unregisters the form from MapMonitor.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Dalvelia.Monitor.Frame;

namespace Dalvelia.Monitor.AppMonitor
{
	/// <summary>
	/// 方案联动请求确认窗体
	/// </summary>
	public class FormAck : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.Button btnDeny;
        private System.Windows.Forms.Button btnAllow;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.ListBox lbActions;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.TextBox tbDesc;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label labSchemeName;
        private System.Windows.Forms.Label label1;
        #region 类定义及成员变量定义

        IFrame m_iFrame = null;
        MapMonitor m_appMonitor = null;
        /// <summary>
        /// Request body as queued by MapMonitor, starting at the scheme number; FormAck_Load reads
        /// it from offset 0.
        /// </summary>
        byte[] m_reqPack;
        string m_optNo;
        /// <summary>
        /// Set only in FormAck_Load, then reused by SendResp and FormAck_Closing.
        /// </summary>
        int m_schemeNo;

		// 必需的设计器变量。
		private System.ComponentModel.Container components = null;

        /// <summary>
        /// Until true, FormAck_Closing cancels every close attempt; a reply, CloseWin, or an
        /// informational packet in Load sets it.
        /// </summary>
        bool m_isAck = false;

        #endregion

        #region 窗体初始化

        public FormAck(MapMonitor appObj, IFrame iFrame, byte[] data, string optNo)
        {
            //
            // Windows 窗体设计器支持所必需的
            //
            InitializeComponent();

            this.m_appMonitor = appObj;
            this.m_iFrame = iFrame;
            this.m_reqPack = data;
            this.m_optNo = optNo;
        }

		/// <summary>
		/// 清理所有正在使用的资源。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows 窗体设计器生成的代码
		/// <summary>
		/// 设计器支持所需的方法 - 不要使用代码编辑器修改
		/// 此方法的内容。
		/// </summary>
		private void InitializeComponent()
		{
            this.btnClose = new System.Windows.Forms.Button();
            this.btnDeny = new System.Windows.Forms.Button();
            this.btnAllow = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.lbActions = new System.Windows.Forms.ListBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.tbDesc = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.labSchemeName = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.groupBox2.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnClose
            // 
            this.btnClose.Location = new System.Drawing.Point(263, 274);
            this.btnClose.Name = "btnClose";
            this.btnClose.TabIndex = 9;
            this.btnClose.Text = "关闭";
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // btnDeny
            // 
            this.btnDeny.Location = new System.Drawing.Point(183, 274);
            this.btnDeny.Name = "btnDeny";
            this.btnDeny.TabIndex = 8;
            this.btnDeny.Text = "禁止执行";
            this.btnDeny.Click += new System.EventHandler(this.btnDeny_Click);
            // 
            // btnAllow
            // 
            this.btnAllow.Location = new System.Drawing.Point(103, 274);
            this.btnAllow.Name = "btnAllow";
            this.btnAllow.TabIndex = 7;
            this.btnAllow.Text = "允许执行";
            this.btnAllow.Click += new System.EventHandler(this.btnAllow_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.AddRange(new System.Windows.Forms.Control[] {
                        this.lbActions});
            this.groupBox2.Location = new System.Drawing.Point(7, 146);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(328, 112);
            this.groupBox2.TabIndex = 6;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "方案动作列表";
            // 
            // lbActions
            // 
            this.lbActions.ItemHeight = 12;
            this.lbActions.Location = new System.Drawing.Point(8, 16);
            this.lbActions.Name = "lbActions";
            this.lbActions.Size = new System.Drawing.Size(312, 88);
            this.lbActions.TabIndex = 0;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.AddRange(new System.Windows.Forms.Control[] {
                        this.tbDesc,
                        this.label2,
                        this.labSchemeName,
                        this.label1});
            this.groupBox1.Location = new System.Drawing.Point(7, 10);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(328, 128);
            this.groupBox1.TabIndex = 5;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "方案属性";
            // 
            // tbDesc
            // 
            this.tbDesc.Location = new System.Drawing.Point(80, 40);
            this.tbDesc.Multiline = true;
            this.tbDesc.Name = "tbDesc";
            this.tbDesc.ReadOnly = true;
            this.tbDesc.Size = new System.Drawing.Size(240, 80);
            this.tbDesc.TabIndex = 3;
            this.tbDesc.Text = "";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(8, 40);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(72, 23);
            this.label2.TabIndex = 2;
            this.label2.Text = "提示操作：";
            this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labSchemeName
            // 
            this.labSchemeName.Location = new System.Drawing.Point(88, 16);
            this.labSchemeName.Name = "labSchemeName";
            this.labSchemeName.Size = new System.Drawing.Size(224, 23);
            this.labSchemeName.TabIndex = 1;
            this.labSchemeName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(8, 16);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(72, 23);
            this.label1.TabIndex = 0;
            this.label1.Text = "方案名称：";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // FormAck
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(6, 14);
            this.ClientSize = new System.Drawing.Size(344, 307);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                        this.btnClose,
                        this.btnDeny,
                        this.btnAllow,
                        this.groupBox2,
                        this.groupBox1});
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormAck";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "联动请求确认";
            this.TopMost = true;
            this.Closing += new System.ComponentModel.CancelEventHandler(this.FormAck_Closing);
            this.Load += new System.EventHandler(this.FormAck_Load);
            this.groupBox2.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        #endregion

        #region FormAck_Load
        /// <summary>
        /// 窗体加载处理
        /// </summary>
        private void FormAck_Load(object sender, System.EventArgs e)
        {
            int datapos = 0;
            // Scheme number is four bytes, least significant first: bytes 01 02 00 00 give 1 +
            // 2*256 = 513.
            m_schemeNo = ReadByte(ref datapos) + ReadByte(ref datapos) * 256 + ReadByte(ref datapos) * 65536 + ReadByte(ref datapos) * 65536 * 256;

            // Name length counts bytes, not characters: the text is decoded as UTF-16, so a
            // three-character name has length 6.
            int schemeNameLen = ReadByte(ref datapos);
            labSchemeName.Text = ReadString(ref datapos, schemeNameLen);
            m_iFrame.iShowEvent.AddEvent(1, 0, labSchemeName.Text + "联动请求确认到达", "", 0);

            // Prompt length is two bytes, least significant first, also counted in bytes.
            int descLen = ReadByte(ref datapos) + ReadByte(ref datapos) * 256;
            tbDesc.Text = ReadString(ref datapos, descLen);

            // ReadByte and ReadString move past the end without failing, so a packet cut short
            // anywhere also lands here. The dialog then only informs, and is marked acknowledged
            // so Close works.
            if (datapos >= m_reqPack.Length)
            {
                btnAllow.Enabled = false;
                btnDeny.Enabled = false;
                btnClose.Enabled = true;
                m_isAck = true;
            }
            else
            {
                btnAllow.Enabled = true;
                btnDeny.Enabled = true;
                btnClose.Enabled = false;

                // Each action is a one-byte byte count followed by that many UTF-16 bytes; missing
                // bytes read as zero, so a truncated list yields empty entries.
                int optCount = ReadByte(ref datapos);
                string optDesc;
                int len;
                for (int i = 0; i < optCount; i++)
                {
                    len = ReadByte(ref datapos);
                    optDesc = ReadString(ref datapos, len);
                    lbActions.Items.Add(optDesc);
                }
            }
        }

        private int ReadByte(ref int pos)
        {
            // Past the end of the packet this returns 0 instead of throwing, yet still advances
            // pos.
            int value = pos < m_reqPack.Length ? m_reqPack[pos] : 0;
            pos++;
            return value;
        }

        private string ReadString(ref int pos, int len)
        {
            // Only the bytes that exist are decoded, but pos moves by the full len: with a 10-byte
            // packet, pos 8 and len 6, two bytes are decoded and pos becomes 14.
            int count = Math.Min(len, Math.Max(0, m_reqPack.Length - pos));
            string text = System.Text.Encoding.Unicode.GetString(m_reqPack, Math.Min(pos, m_reqPack.Length), count);
            pos += len;
            return text;
        }
        #endregion

        private void btnClose_Click(object sender, System.EventArgs e)
        {
            Close();
        }

        private void btnAllow_Click(object sender, System.EventArgs e)
        {
            SendResp(true);
            // The flag must be set before Close so that FormAck_Closing accepts the close.
            m_isAck = true;
            Close();
        }

        private void btnDeny_Click(object sender, System.EventArgs e)
        {
            SendResp(false);
            m_isAck = true;
            Close();
        }

        /// <summary>
        /// 发送方案请求确认应答数据包
        /// </summary>
        /// <param name="bEnable">true：允许执行；false：禁止执行</param>
        private void SendResp(bool bEnable)
        {
            // Reply layout: four bytes scheme number, one allow byte (1 allow, 0 deny), four bytes
            // operator number, each number least significant byte first.
            byte[] sdata = new byte[9];
            sdata[0] = (byte)(m_schemeNo & 0x00ff);
            sdata[1] = (byte)((m_schemeNo>>8) & 0x00ff);
            sdata[2] = (byte)((m_schemeNo>>16) & 0x00ff);
            sdata[3] = (byte)((m_schemeNo>>24) & 0x00ff);
            if (bEnable)
                sdata[4] = 1;
            else
                sdata[4] = 0;

            int optNo = 0;
            try
            {
                // A non-numeric operator number is sent as 0.
                optNo = int.Parse(m_optNo);
            }
            catch { }
            sdata[5] = (byte)(optNo & 0x00ff);
            sdata[6] = (byte)((optNo>>8) & 0x00ff);
            sdata[7] = (byte)((optNo>>16) & 0x00ff);
            sdata[8] = (byte)((optNo>>24) & 0x00ff);
            // TransmitSend prefixes a four-byte header carrying command 2, so the frame receives
            // 13 bytes.
            m_appMonitor.TransmitSend(1, 3, 2, sdata);
        }

        /// <summary>
        /// 关闭方案请求确认窗体
        /// </summary>
        public void CloseWin()
        {
            // Used when the scheme times out; marking acknowledged first lets the close through
            // without sending any reply.
            m_isAck = true;
            this.Close();
        }

        private void FormAck_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Unacknowledged closes, including the window's close button, are cancelled with a
            // prompt; accepted ones drop this form from MapMonitor's list for m_schemeNo.
            e.Cancel = !m_isAck;
            if (!m_isAck)
                MessageBox.Show("请确认方案执行的请求");
            else
                m_appMonitor.RemoveAckForm(m_schemeNo, this);
        }
	}
}
