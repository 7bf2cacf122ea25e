using system = global::System;
using winf = global::System.Windows.Forms;
using drw = global::System.Drawing;

namespace Ixvanor.VideoPlayer.UserControls
{
    partial class TrackBarLabel
    {
        /// <summary> 
        /// 必要なデザイナー変数です。
        /// </summary>
        private system::ComponentModel.IContainer components;
        private TrackBarEx m_TrackBar;
        private winf::Panel m_Panel;
        private winf::Label m_Label;
        private winf::Panel panel1;
        private winf::Button buttonUp;
        private winf::Button buttonDown;
        private winf::Timer m_Timer;

        /// <summary> 
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースを破棄する場合は true、破棄しない場合は false です。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region コンポーネント デザイナで生成されたコード

        /// <summary> 
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を 
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new system::ComponentModel.Container();
            this.m_Panel = new winf::Panel();
            this.m_Label = new winf::Label();
            this.panel1 = new winf::Panel();
            this.buttonDown = new winf::Button();
            this.buttonUp = new winf::Button();
            this.m_Timer = new winf::Timer(this.components);
            this.m_TrackBar = new TrackBarEx();
            this.m_Panel.SuspendLayout();
            this.panel1.SuspendLayout();
            ((system::ComponentModel.ISupportInitialize)(this.m_TrackBar)).BeginInit();
            this.SuspendLayout();
            this.m_Panel.Controls.Add(this.m_Label);
            this.m_Panel.Dock = winf::DockStyle.Right;
            this.m_Panel.Location = new drw::Point(182, 0);
            this.m_Panel.Name = "m_Panel";
            this.m_Panel.Size = new drw::Size(144, 45);
            this.m_Panel.TabIndex = 1;
            this.m_Label.AutoSize = true;
            this.m_Label.Location = new drw::Point(0, 0);
            this.m_Label.Name = "m_Label";
            this.m_Label.Size = new drw::Size(35, 13);
            this.m_Label.TabIndex = 0;
            this.m_Label.Text = "label1";
            this.panel1.AutoSize = true;
            this.panel1.Controls.Add(this.buttonDown);
            this.panel1.Controls.Add(this.buttonUp);
            this.panel1.Dock = winf::DockStyle.Right;
            this.panel1.Location = new drw::Point(152, 0);
            this.panel1.Name = "panel1";
            this.panel1.Padding = new winf::Padding(0, 0, 5, 0);
            this.panel1.Size = new drw::Size(30, 45);
            this.panel1.TabIndex = 2;
            this.buttonDown.FlatAppearance.BorderSize = 0;
            this.buttonDown.FlatAppearance.CheckedBackColor = drw::SystemColors.ControlLightLight;
            this.buttonDown.FlatAppearance.MouseDownBackColor = drw::SystemColors.ButtonHighlight;
            this.buttonDown.FlatStyle = winf::FlatStyle.Flat;
            this.buttonDown.Location = new drw::Point(0, 22);
            this.buttonDown.Name = "buttonDown";
            this.buttonDown.Size = new drw::Size(22, 22);
            this.buttonDown.TabIndex = 2;
            this.buttonDown.Text = "-";
            this.buttonDown.UseVisualStyleBackColor = true;
            this.buttonDown.Click += new system::EventHandler(this.UpDownButtonClick);
            this.buttonDown.MouseDown += new winf::MouseEventHandler(this.UpDownButtonMouseDown);
            this.buttonDown.MouseUp += new winf::MouseEventHandler(this.UpDownButtonMouseUp);
            this.buttonUp.FlatAppearance.BorderSize = 0;
            this.buttonUp.FlatAppearance.CheckedBackColor = drw::SystemColors.ControlLightLight;
            this.buttonUp.FlatAppearance.MouseDownBackColor = drw::SystemColors.ButtonHighlight;
            this.buttonUp.FlatStyle = winf::FlatStyle.Flat;
            this.buttonUp.Location = new drw::Point(0, 0);
            this.buttonUp.Name = "buttonUp";
            this.buttonUp.Size = new drw::Size(22, 22);
            this.buttonUp.TabIndex = 1;
            this.buttonUp.Text = "+";
            this.buttonUp.UseVisualStyleBackColor = true;
            this.buttonUp.Click += new system::EventHandler(this.UpDownButtonClick);
            this.buttonUp.MouseDown += new winf::MouseEventHandler(this.UpDownButtonMouseDown);
            this.buttonUp.MouseUp += new winf::MouseEventHandler(this.UpDownButtonMouseUp);
            this.m_Timer.Tick += new system::EventHandler(this.TimerTick);
            this.m_TrackBar.BackColor = drw::SystemColors.Control;
            this.m_TrackBar.Dock = winf::DockStyle.Left;
            this.m_TrackBar.Location = new drw::Point(0, 0);
            this.m_TrackBar.Name = "m_TrackBar";
            this.m_TrackBar.Size = new drw::Size(151, 45);
            this.m_TrackBar.TabIndex = 0;
            this.m_TrackBar.TickFrequency = 100000000;
            this.m_TrackBar.TickStyle = winf::TickStyle.Both;
            this.m_TrackBar.ValueChanged += new system::EventHandler(this.TrackBarValueChanged);
            this.AutoScaleDimensions = new drw::SizeF(6F, 13F);
            this.AutoScaleMode = winf::AutoScaleMode.Font;
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.m_TrackBar);
            this.Controls.Add(this.m_Panel);
            this.Name = "TrackBarLabel";
            this.Size = new drw::Size(326, 45);
            this.m_Panel.ResumeLayout(false);
            this.m_Panel.PerformLayout();
            this.panel1.ResumeLayout(false);
            ((system::ComponentModel.ISupportInitialize)(this.m_TrackBar)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
