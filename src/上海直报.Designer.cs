namespace CompanyServer
{
    partial class 上海直报
    {
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.textBox2 = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.开启 = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.测试连接 = new System.Windows.Forms.Button();
            this.执行时间 = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // timer1
            // 
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(20, 23);
            this.label1.Name = "label1";
            this.label1.Text = "连接池";
            // 
            // textBox2
            // 
            this.textBox2.Location = new System.Drawing.Point(90, 20);
            this.textBox2.Name = "textBox2";
            this.textBox2.Size = new System.Drawing.Size(380, 21);
            // 
            // 测试连接
            // 
            this.测试连接.Location = new System.Drawing.Point(480, 18);
            this.测试连接.Name = "测试连接";
            this.测试连接.Size = new System.Drawing.Size(80, 25);
            this.测试连接.Text = "测试连接";
            this.测试连接.Click += new System.EventHandler(this.测试连接_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(20, 63);
            this.label2.Name = "label2";
            this.label2.Text = "执行时间";
            // 
            // 执行时间
            // 
            this.执行时间.Location = new System.Drawing.Point(90, 60);
            this.执行时间.Name = "执行时间";
            this.执行时间.Size = new System.Drawing.Size(100, 21);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(196, 63);
            this.label3.Name = "label3";
            this.label3.Text = "秒";
            // 
            // 开启
            // 
            this.开启.Location = new System.Drawing.Point(480, 58);
            this.开启.Name = "开启";
            this.开启.Size = new System.Drawing.Size(80, 25);
            this.开启.Text = "开启";
            this.开启.Click += new System.EventHandler(this.开启_Click);
            // 
            // 上海直报
            // 
            this.ClientSize = new System.Drawing.Size(584, 101);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.textBox2);
            this.Controls.Add(this.测试连接);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.执行时间);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.开启);
            this.Name = "上海直报";
            this.Text = "上海直报";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
