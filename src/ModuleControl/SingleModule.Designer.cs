namespace ModuleControl
{
    partial class SingleModule
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.buttonConnect = new System.Windows.Forms.Button();
            this.buttonDisconnect = new System.Windows.Forms.Button();
            this.buttonReset = new System.Windows.Forms.Button();
            this.buttonEnable = new System.Windows.Forms.Button();
            this.buttonDisable = new System.Windows.Forms.Button();
            this.buttonZero = new System.Windows.Forms.Button();
            this.buttonSave = new System.Windows.Forms.Button();
            this.radioButtonManual = new System.Windows.Forms.RadioButton();
            this.radioButtonSinus = new System.Windows.Forms.RadioButton();
            this.radioButtonLagrange = new System.Windows.Forms.RadioButton();
            this.labelSinusSpeed = new System.Windows.Forms.Label();
            this.labelSinusScale = new System.Windows.Forms.Label();
            this.labelLagrangeMass = new System.Windows.Forms.Label();
            this.labelLagrangeRadius = new System.Windows.Forms.Label();
            this.numericUpDownSetPoint = new System.Windows.Forms.NumericUpDown();
            this.numericUpDownSinusSpeed = new System.Windows.Forms.NumericUpDown();
            this.numericUpDownSinusScale = new System.Windows.Forms.NumericUpDown();
            this.numericUpDownLagrangeMass = new System.Windows.Forms.NumericUpDown();
            this.numericUpDownLagrangeRadius = new System.Windows.Forms.NumericUpDown();
            this.labelPosition = new System.Windows.Forms.Label();
            this.labelCurrent = new System.Windows.Forms.Label();
            this.labelFrequency = new System.Windows.Forms.Label();
            this.labelTempMotor = new System.Windows.Forms.Label();
            this.labelTempPCB = new System.Windows.Forms.Label();
            this.labelSupplyVoltage = new System.Windows.Forms.Label();
            this.labelStatus = new System.Windows.Forms.Label();
            this.timer = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownSetPoint)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownSinusSpeed)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownSinusScale)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownLagrangeMass)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownLagrangeRadius)).BeginInit();
            this.SuspendLayout();
            // 
            // buttonConnect
            // 
            this.buttonConnect.Location = new System.Drawing.Point(12, 12);
            this.buttonConnect.Name = "buttonConnect";
            this.buttonConnect.Size = new System.Drawing.Size(90, 23);
            this.buttonConnect.TabIndex = 0;
            this.buttonConnect.Text = "Connect";
            this.buttonConnect.UseVisualStyleBackColor = true;
            this.buttonConnect.Click += new System.EventHandler(this.buttonConnect_Click);
            // 
            // buttonDisconnect
            // 
            this.buttonDisconnect.Location = new System.Drawing.Point(12, 41);
            this.buttonDisconnect.Name = "buttonDisconnect";
            this.buttonDisconnect.Size = new System.Drawing.Size(90, 23);
            this.buttonDisconnect.TabIndex = 1;
            this.buttonDisconnect.Text = "Disconnect";
            this.buttonDisconnect.UseVisualStyleBackColor = true;
            this.buttonDisconnect.Click += new System.EventHandler(this.buttonDisconnect_Click);
            // 
            // buttonReset
            // 
            this.buttonReset.Location = new System.Drawing.Point(12, 70);
            this.buttonReset.Name = "buttonReset";
            this.buttonReset.Size = new System.Drawing.Size(90, 23);
            this.buttonReset.TabIndex = 2;
            this.buttonReset.Text = "Reset";
            this.buttonReset.UseVisualStyleBackColor = true;
            this.buttonReset.Click += new System.EventHandler(this.buttonReset_Click);
            // 
            // buttonEnable
            // 
            this.buttonEnable.Location = new System.Drawing.Point(12, 99);
            this.buttonEnable.Name = "buttonEnable";
            this.buttonEnable.Size = new System.Drawing.Size(90, 23);
            this.buttonEnable.TabIndex = 3;
            this.buttonEnable.Text = "Enable";
            this.buttonEnable.UseVisualStyleBackColor = true;
            this.buttonEnable.Click += new System.EventHandler(this.buttonEnable_Click);
            // 
            // buttonDisable
            // 
            this.buttonDisable.Location = new System.Drawing.Point(12, 128);
            this.buttonDisable.Name = "buttonDisable";
            this.buttonDisable.Size = new System.Drawing.Size(90, 23);
            this.buttonDisable.TabIndex = 4;
            this.buttonDisable.Text = "Disable";
            this.buttonDisable.UseVisualStyleBackColor = true;
            this.buttonDisable.Click += new System.EventHandler(this.buttonDisable_Click);
            // 
            // buttonZero
            // 
            this.buttonZero.Location = new System.Drawing.Point(12, 157);
            this.buttonZero.Name = "buttonZero";
            this.buttonZero.Size = new System.Drawing.Size(90, 23);
            this.buttonZero.TabIndex = 5;
            this.buttonZero.Text = "Zero";
            this.buttonZero.UseVisualStyleBackColor = true;
            this.buttonZero.Click += new System.EventHandler(this.buttonZero_Click);
            // 
            // buttonSave
            // 
            this.buttonSave.Location = new System.Drawing.Point(12, 186);
            this.buttonSave.Name = "buttonSave";
            this.buttonSave.Size = new System.Drawing.Size(90, 23);
            this.buttonSave.TabIndex = 6;
            this.buttonSave.Text = "Save";
            this.buttonSave.UseVisualStyleBackColor = true;
            this.buttonSave.Click += new System.EventHandler(this.buttonSave_Click);
            // 
            // radioButtonManual
            // 
            this.radioButtonManual.Checked = true;
            this.radioButtonManual.Location = new System.Drawing.Point(120, 12);
            this.radioButtonManual.Name = "radioButtonManual";
            this.radioButtonManual.Size = new System.Drawing.Size(100, 20);
            this.radioButtonManual.TabIndex = 7;
            this.radioButtonManual.Text = "Manual";
            this.radioButtonManual.UseVisualStyleBackColor = true;
            // 
            // radioButtonSinus
            // 
            this.radioButtonSinus.Location = new System.Drawing.Point(120, 41);
            this.radioButtonSinus.Name = "radioButtonSinus";
            this.radioButtonSinus.Size = new System.Drawing.Size(100, 20);
            this.radioButtonSinus.TabIndex = 8;
            this.radioButtonSinus.Text = "Sinus";
            this.radioButtonSinus.UseVisualStyleBackColor = true;
            this.radioButtonSinus.CheckedChanged += new System.EventHandler(this.radioButtonSinus_CheckedChanged);
            // 
            // radioButtonLagrange
            // 
            this.radioButtonLagrange.Location = new System.Drawing.Point(120, 128);
            this.radioButtonLagrange.Name = "radioButtonLagrange";
            this.radioButtonLagrange.Size = new System.Drawing.Size(100, 20);
            this.radioButtonLagrange.TabIndex = 9;
            this.radioButtonLagrange.Text = "Lagrange";
            this.radioButtonLagrange.UseVisualStyleBackColor = true;
            this.radioButtonLagrange.CheckedChanged += new System.EventHandler(this.radioButtonLagrange_CheckedChanged);
            // 
            // labelSinusSpeed
            // 
            this.labelSinusSpeed.AutoSize = true;
            this.labelSinusSpeed.Location = new System.Drawing.Point(136, 70);
            this.labelSinusSpeed.Name = "labelSinusSpeed";
            this.labelSinusSpeed.Size = new System.Drawing.Size(80, 13);
            this.labelSinusSpeed.TabIndex = 10;
            this.labelSinusSpeed.Text = "Speed (rad/s)";
            // 
            // labelSinusScale
            // 
            this.labelSinusScale.AutoSize = true;
            this.labelSinusScale.Location = new System.Drawing.Point(136, 99);
            this.labelSinusScale.Name = "labelSinusScale";
            this.labelSinusScale.Size = new System.Drawing.Size(80, 13);
            this.labelSinusScale.TabIndex = 11;
            this.labelSinusScale.Text = "Scale (deg)";
            // 
            // labelLagrangeMass
            // 
            this.labelLagrangeMass.AutoSize = true;
            this.labelLagrangeMass.Location = new System.Drawing.Point(136, 157);
            this.labelLagrangeMass.Name = "labelLagrangeMass";
            this.labelLagrangeMass.Size = new System.Drawing.Size(80, 13);
            this.labelLagrangeMass.TabIndex = 12;
            this.labelLagrangeMass.Text = "Mass (kg)";
            // 
            // labelLagrangeRadius
            // 
            this.labelLagrangeRadius.AutoSize = true;
            this.labelLagrangeRadius.Location = new System.Drawing.Point(136, 186);
            this.labelLagrangeRadius.Name = "labelLagrangeRadius";
            this.labelLagrangeRadius.Size = new System.Drawing.Size(80, 13);
            this.labelLagrangeRadius.TabIndex = 13;
            this.labelLagrangeRadius.Text = "Radius (m)";
            // 
            // numericUpDownSetPoint
            // 
            this.numericUpDownSetPoint.DecimalPlaces = 1;
            this.numericUpDownSetPoint.Location = new System.Drawing.Point(230, 10);
            this.numericUpDownSetPoint.Maximum = new decimal(new int[] {
            180,
            0,
            0,
            0});
            this.numericUpDownSetPoint.Minimum = new decimal(new int[] {
            180,
            0,
            0,
            -2147483648});
            this.numericUpDownSetPoint.Name = "numericUpDownSetPoint";
            this.numericUpDownSetPoint.Size = new System.Drawing.Size(80, 20);
            this.numericUpDownSetPoint.TabIndex = 14;
            // 
            // numericUpDownSinusSpeed
            // 
            this.numericUpDownSinusSpeed.DecimalPlaces = 2;
            this.numericUpDownSinusSpeed.Location = new System.Drawing.Point(230, 68);
            this.numericUpDownSinusSpeed.Maximum = new decimal(new int[] {
            1000,
            0,
            0,
            0});
            this.numericUpDownSinusSpeed.Minimum = new decimal(new int[] {
            1000,
            0,
            0,
            -2147483648});
            this.numericUpDownSinusSpeed.Name = "numericUpDownSinusSpeed";
            this.numericUpDownSinusSpeed.Size = new System.Drawing.Size(80, 20);
            this.numericUpDownSinusSpeed.TabIndex = 15;
            // 
            // numericUpDownSinusScale
            // 
            this.numericUpDownSinusScale.DecimalPlaces = 1;
            this.numericUpDownSinusScale.Location = new System.Drawing.Point(230, 97);
            this.numericUpDownSinusScale.Maximum = new decimal(new int[] {
            1000,
            0,
            0,
            0});
            this.numericUpDownSinusScale.Minimum = new decimal(new int[] {
            1000,
            0,
            0,
            -2147483648});
            this.numericUpDownSinusScale.Name = "numericUpDownSinusScale";
            this.numericUpDownSinusScale.Size = new System.Drawing.Size(80, 20);
            this.numericUpDownSinusScale.TabIndex = 16;
            // 
            // numericUpDownLagrangeMass
            // 
            this.numericUpDownLagrangeMass.DecimalPlaces = 2;
            this.numericUpDownLagrangeMass.Location = new System.Drawing.Point(230, 155);
            this.numericUpDownLagrangeMass.Maximum = new decimal(new int[] {
            100000,
            0,
            0,
            0});
            this.numericUpDownLagrangeMass.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            131072});
            this.numericUpDownLagrangeMass.Name = "numericUpDownLagrangeMass";
            this.numericUpDownLagrangeMass.Size = new System.Drawing.Size(80, 20);
            this.numericUpDownLagrangeMass.TabIndex = 17;
            this.numericUpDownLagrangeMass.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // numericUpDownLagrangeRadius
            // 
            this.numericUpDownLagrangeRadius.DecimalPlaces = 2;
            this.numericUpDownLagrangeRadius.Location = new System.Drawing.Point(230, 184);
            this.numericUpDownLagrangeRadius.Maximum = new decimal(new int[] {
            1000,
            0,
            0,
            0});
            this.numericUpDownLagrangeRadius.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            131072});
            this.numericUpDownLagrangeRadius.Name = "numericUpDownLagrangeRadius";
            this.numericUpDownLagrangeRadius.Size = new System.Drawing.Size(80, 20);
            this.numericUpDownLagrangeRadius.TabIndex = 18;
            this.numericUpDownLagrangeRadius.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // labelPosition
            // 
            this.labelPosition.AutoSize = true;
            this.labelPosition.Location = new System.Drawing.Point(330, 17);
            this.labelPosition.Name = "labelPosition";
            this.labelPosition.Size = new System.Drawing.Size(100, 13);
            this.labelPosition.TabIndex = 19;
            this.labelPosition.Text = "Position";
            // 
            // labelCurrent
            // 
            this.labelCurrent.AutoSize = true;
            this.labelCurrent.Location = new System.Drawing.Point(330, 46);
            this.labelCurrent.Name = "labelCurrent";
            this.labelCurrent.Size = new System.Drawing.Size(100, 13);
            this.labelCurrent.TabIndex = 20;
            this.labelCurrent.Text = "Current";
            // 
            // labelFrequency
            // 
            this.labelFrequency.AutoSize = true;
            this.labelFrequency.Location = new System.Drawing.Point(330, 75);
            this.labelFrequency.Name = "labelFrequency";
            this.labelFrequency.Size = new System.Drawing.Size(100, 13);
            this.labelFrequency.TabIndex = 21;
            this.labelFrequency.Text = "Frequency";
            // 
            // labelTempMotor
            // 
            this.labelTempMotor.AutoSize = true;
            this.labelTempMotor.Location = new System.Drawing.Point(330, 104);
            this.labelTempMotor.Name = "labelTempMotor";
            this.labelTempMotor.Size = new System.Drawing.Size(100, 13);
            this.labelTempMotor.TabIndex = 22;
            this.labelTempMotor.Text = "Motor temperature";
            // 
            // labelTempPCB
            // 
            this.labelTempPCB.AutoSize = true;
            this.labelTempPCB.Location = new System.Drawing.Point(330, 133);
            this.labelTempPCB.Name = "labelTempPCB";
            this.labelTempPCB.Size = new System.Drawing.Size(100, 13);
            this.labelTempPCB.TabIndex = 23;
            this.labelTempPCB.Text = "PCB temperature";
            // 
            // labelSupplyVoltage
            // 
            this.labelSupplyVoltage.AutoSize = true;
            this.labelSupplyVoltage.Location = new System.Drawing.Point(330, 162);
            this.labelSupplyVoltage.Name = "labelSupplyVoltage";
            this.labelSupplyVoltage.Size = new System.Drawing.Size(100, 13);
            this.labelSupplyVoltage.TabIndex = 24;
            this.labelSupplyVoltage.Text = "Supply voltage";
            // 
            // labelStatus
            // 
            this.labelStatus.AutoSize = true;
            this.labelStatus.Location = new System.Drawing.Point(12, 225);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(100, 13);
            this.labelStatus.TabIndex = 25;
            this.labelStatus.Text = "Status: not connected";
            // 
            // timer
            // 
            this.timer.Tick += new System.EventHandler(this.timer_Tick);
            // 
            // SingleModule
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(520, 250);
            this.Controls.Add(this.labelStatus);
            this.Controls.Add(this.labelSupplyVoltage);
            this.Controls.Add(this.labelTempPCB);
            this.Controls.Add(this.labelTempMotor);
            this.Controls.Add(this.labelFrequency);
            this.Controls.Add(this.labelCurrent);
            this.Controls.Add(this.labelPosition);
            this.Controls.Add(this.numericUpDownLagrangeRadius);
            this.Controls.Add(this.numericUpDownLagrangeMass);
            this.Controls.Add(this.numericUpDownSinusScale);
            this.Controls.Add(this.numericUpDownSinusSpeed);
            this.Controls.Add(this.numericUpDownSetPoint);
            this.Controls.Add(this.labelLagrangeRadius);
            this.Controls.Add(this.labelLagrangeMass);
            this.Controls.Add(this.labelSinusScale);
            this.Controls.Add(this.labelSinusSpeed);
            this.Controls.Add(this.radioButtonLagrange);
            this.Controls.Add(this.radioButtonSinus);
            this.Controls.Add(this.radioButtonManual);
            this.Controls.Add(this.buttonSave);
            this.Controls.Add(this.buttonZero);
            this.Controls.Add(this.buttonDisable);
            this.Controls.Add(this.buttonEnable);
            this.Controls.Add(this.buttonReset);
            this.Controls.Add(this.buttonDisconnect);
            this.Controls.Add(this.buttonConnect);
            this.Name = "SingleModule";
            this.Text = "Module Control";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.SingleModule_FormClosing);
            this.Load += new System.EventHandler(this.SingleModule_Load);
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownSetPoint)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownSinusSpeed)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownSinusScale)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownLagrangeMass)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownLagrangeRadius)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        internal System.Windows.Forms.Button buttonConnect;
        internal System.Windows.Forms.Button buttonDisconnect;
        internal System.Windows.Forms.Button buttonReset;
        internal System.Windows.Forms.Button buttonEnable;
        internal System.Windows.Forms.Button buttonDisable;
        internal System.Windows.Forms.Button buttonZero;
        internal System.Windows.Forms.Button buttonSave;
        internal System.Windows.Forms.RadioButton radioButtonManual;
        internal System.Windows.Forms.RadioButton radioButtonSinus;
        internal System.Windows.Forms.RadioButton radioButtonLagrange;
        internal System.Windows.Forms.Label labelSinusSpeed;
        internal System.Windows.Forms.Label labelSinusScale;
        internal System.Windows.Forms.Label labelLagrangeMass;
        internal System.Windows.Forms.Label labelLagrangeRadius;
        internal System.Windows.Forms.NumericUpDown numericUpDownSetPoint;
        internal System.Windows.Forms.NumericUpDown numericUpDownSinusSpeed;
        internal System.Windows.Forms.NumericUpDown numericUpDownSinusScale;
        internal System.Windows.Forms.NumericUpDown numericUpDownLagrangeMass;
        internal System.Windows.Forms.NumericUpDown numericUpDownLagrangeRadius;
        internal System.Windows.Forms.Label labelPosition;
        internal System.Windows.Forms.Label labelCurrent;
        internal System.Windows.Forms.Label labelFrequency;
        internal System.Windows.Forms.Label labelTempMotor;
        internal System.Windows.Forms.Label labelTempPCB;
        internal System.Windows.Forms.Label labelSupplyVoltage;
        internal System.Windows.Forms.Label labelStatus;
        internal System.Windows.Forms.Timer timer;
    }
}
