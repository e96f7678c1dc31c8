/*
 * Checks an XML data file against an XSD schema and appends every problem found as text lines to
 * an error file. Main runs it from the command line when arguments are given and otherwise shows
 * the form, whose button does the same check. Both paths delete the old error file and then call
 * ValidateFile. ValidateFile, the schema event handler and addline share the static error-file
 * path, error flag and error counters, so ValidateFile must set them before anything is written.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using System.IO;
using System.Configuration;
using System.Diagnostics;

namespace ZaldeNo
{
	/// <summary>
	/// Summary description for FormValidator.
	/// </summary>
	public class FormValidator : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox txtData;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox txtSchema;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TextBox txtErrorFile;
		private System.Windows.Forms.CheckBox chkOpenErrorAuto;
		private System.Windows.Forms.ToolTip toolTip1;
		private System.Windows.Forms.Button butValidate;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Set true only in the constructor; it lets the click handler show a message box and open
		/// the error file.
		/// </summary>
		private bool bInteractive;
		private System.Windows.Forms.Label lblLine;
		private System.Windows.Forms.Label lblPrg;

		// errors encountered
		private static bool bFoutenGevonden;
		/// <summary>
		/// Target of every addline call; ValidateFile assigns it before its first write.
		/// </summary>
		private static string sErrFile;
		private System.Windows.Forms.NumericUpDown numericUpDown1;
		private System.Windows.Forms.Label label4;
		/// <summary>
		/// Raised by the validation event handler and compared with nFoutCountMax in the read loop.
		/// </summary>
		private static int nFoutCount;
		private static int nFoutCountMax = Int32.MaxValue;

		public FormValidator()
		{
			//
			// Required for Windows Form Designer support
			//
			bInteractive = true;
			// Resets the shared counters; the click handler overwrites the limit from the spinner
			// before each run.
			nFoutCount = 0;
			nFoutCountMax = Int32.MaxValue;
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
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

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FormValidator));
			this.label1 = new System.Windows.Forms.Label();
			this.txtData = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.txtSchema = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.txtErrorFile = new System.Windows.Forms.TextBox();
			this.chkOpenErrorAuto = new System.Windows.Forms.CheckBox();
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this.butValidate = new System.Windows.Forms.Button();
			this.lblLine = new System.Windows.Forms.Label();
			this.lblPrg = new System.Windows.Forms.Label();
			this.numericUpDown1 = new System.Windows.Forms.NumericUpDown();
			this.label4 = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.numericUpDown1)).BeginInit();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.label1.Location = new System.Drawing.Point(8, 24);
			this.label1.Name = "label1";
			this.label1.TabIndex = 0;
			this.label1.Text = "Data File (xml)";
			// 
			// txtData
			// 
			this.txtData.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.txtData.Location = new System.Drawing.Point(112, 16);
			this.txtData.Name = "txtData";
			this.txtData.Size = new System.Drawing.Size(328, 20);
			this.txtData.TabIndex = 1;
			this.txtData.Text = "";
			// 
			// label2
			// 
			this.label2.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.label2.Location = new System.Drawing.Point(8, 56);
			this.label2.Name = "label2";
			this.label2.TabIndex = 2;
			this.label2.Text = "Schema File (xsd)";
			// 
			// txtSchema
			// 
			this.txtSchema.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.txtSchema.Location = new System.Drawing.Point(112, 48);
			this.txtSchema.Name = "txtSchema";
			this.txtSchema.Size = new System.Drawing.Size(328, 20);
			this.txtSchema.TabIndex = 3;
			this.txtSchema.Text = "";
			// 
			// label3
			// 
			this.label3.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.label3.Location = new System.Drawing.Point(8, 88);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(88, 23);
			this.label3.TabIndex = 4;
			this.label3.Text = "Errorfile (xml)";
			// 
			// txtErrorFile
			// 
			this.txtErrorFile.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.txtErrorFile.Location = new System.Drawing.Point(112, 80);
			this.txtErrorFile.Name = "txtErrorFile";
			this.txtErrorFile.Size = new System.Drawing.Size(328, 20);
			this.txtErrorFile.TabIndex = 5;
			this.txtErrorFile.Text = "";
			// 
			// chkOpenErrorAuto
			// 
			this.chkOpenErrorAuto.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.chkOpenErrorAuto.Location = new System.Drawing.Point(112, 144);
			this.chkOpenErrorAuto.Name = "chkOpenErrorAuto";
			this.chkOpenErrorAuto.Size = new System.Drawing.Size(176, 24);
			this.chkOpenErrorAuto.TabIndex = 6;
			this.chkOpenErrorAuto.Text = "Open errorfile automatically.";
			this.toolTip1.SetToolTip(this.chkOpenErrorAuto, "Open error file automatically when errors where found.");
			// 
			// butValidate
			// 
			this.butValidate.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.butValidate.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.butValidate.Location = new System.Drawing.Point(368, 144);
			this.butValidate.Name = "butValidate";
			this.butValidate.TabIndex = 7;
			this.butValidate.Text = "Validate";
			this.toolTip1.SetToolTip(this.butValidate, "Validate the datafile using the supplied schema");
			this.butValidate.Click += new System.EventHandler(this.butValidate_Click);
			// 
			// lblLine
			// 
			this.lblLine.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.lblLine.Location = new System.Drawing.Point(360, 112);
			this.lblLine.Name = "lblLine";
			this.lblLine.Size = new System.Drawing.Size(80, 23);
			this.lblLine.TabIndex = 9;
			this.lblLine.Visible = false;
			// 
			// lblPrg
			// 
			this.lblPrg.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.lblPrg.Location = new System.Drawing.Point(264, 120);
			this.lblPrg.Name = "lblPrg";
			this.lblPrg.Size = new System.Drawing.Size(88, 16);
			this.lblPrg.TabIndex = 10;
			this.lblPrg.Text = "Processing line ";
			this.lblPrg.Visible = false;
			// 
			// numericUpDown1
			// 
			this.numericUpDown1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.numericUpDown1.Location = new System.Drawing.Point(112, 112);
			this.numericUpDown1.Maximum = new System.Decimal(new int[] {
																		   9999999,
																		   0,
																		   0,
																		   0});
			this.numericUpDown1.Minimum = new System.Decimal(new int[] {
																		   1,
																		   0,
																		   0,
																		   0});
			this.numericUpDown1.Name = "numericUpDown1";
			this.numericUpDown1.TabIndex = 11;
			this.toolTip1.SetToolTip(this.numericUpDown1, "Maximum numbers of errors to collect before ending validation");
			this.numericUpDown1.Value = new System.Decimal(new int[] {
																		 100,
																		 0,
																		 0,
																		 0});
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(8, 120);
			this.label4.Name = "label4";
			this.label4.TabIndex = 12;
			this.label4.Text = "Max Errors";
			// 
			// FormValidator
			// 
			this.AcceptButton = this.butValidate;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(456, 174);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.numericUpDown1);
			this.Controls.Add(this.lblPrg);
			this.Controls.Add(this.lblLine);
			this.Controls.Add(this.butValidate);
			this.Controls.Add(this.chkOpenErrorAuto);
			this.Controls.Add(this.txtErrorFile);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.txtSchema);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.txtData);
			this.Controls.Add(this.label1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "FormValidator";
			this.Text = "LORROLIO OESI Validator";
			this.Load += new System.EventHandler(this.FormValidator_Load);
			((System.ComponentModel.ISupportInitialize)(this.numericUpDown1)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.EnableVisualStyles();
			string sXML;
			string sXSD;
			string sErr;
			string sMax;

			// Element 0 is the executable itself, so a Length of 2 or 3 means one or two arguments
			// were given, and the usage text is shown.
			string[] args = Environment.GetCommandLineArgs();
			if (args.Length > 1)
			{
				if (args.Length < 4)
				{
					string sMessage = "Usage: \n" + Application.ExecutablePath + " xmlfile xsdfile errorfile [maxfoutcount]";
					MessageBox.Show (sMessage);
					return;
				}
				sXML = args[1];
				sXSD = args[2];
				sErr = args[3];
				if (args.Length > 4)
				{
					sMax = args[4];
					int foutcount;
					try
					{
						// A value that does not convert falls back to 0, and like any value below
						// 1 it leaves the limit at Int32.MaxValue.
						foutcount = Convert.ToInt32(sMax);
					}
					catch (Exception)
					{
						foutcount = 0;
					}
					if (foutcount > 0)
					{
						nFoutCountMax = foutcount;
					}
				}
				// addline only appends, so deleting first keeps lines from an earlier run out of
				// this run's error file.
				if (File.Exists(sErr))
				{
					File.Delete(sErr);
				}
				// A true result means errors were found; in that case the only console output is
				// this pointer to the error file.
				if (ValidateFile(sXML, sXSD, sErr, false, null))
				{
					Console.Out.WriteLine("Errors found. See " + sErr);
					return;
				}
			}
			else
			{
				Application.Run(new FormValidator());
			}
		}

		private void FormValidator_Load(object sender, System.EventArgs e)
		{
			// Start-up values come from the application settings; AutoError ticks the checkbox
			// only when it is exactly "1".
			txtData.Text = ConfigurationSettings.AppSettings["DefaultInput"];
			txtSchema.Text = ConfigurationSettings.AppSettings["DefaultSchema"];
			txtErrorFile.Text = ConfigurationSettings.AppSettings["DefaultErrorFile"];
			string autoerror = ConfigurationSettings.AppSettings["AutoError"];
			if ("1".Equals(autoerror))
			{
				chkOpenErrorAuto.Checked = true;
			}
			else
			{
				chkOpenErrorAuto.Checked = false;
			}
		}

		private void butValidate_Click(object sender, System.EventArgs e)
		{
			lblPrg.Visible = true;
			// Repaints the label at once, because validation runs on the UI thread and the form
			// does not repaint until it returns.
			lblPrg.Update();
			lblLine.Visible = true;

			nFoutCountMax = (int)numericUpDown1.Value;
			// validate
			if (File.Exists(txtErrorFile.Text))
			{
				File.Delete(txtErrorFile.Text);
			}

			// ValidateFile returns true when the error file received errors.
			if (ValidateFile(txtData.Text, txtSchema.Text, txtErrorFile.Text, chkOpenErrorAuto.Checked, lblLine))
			{
				lblPrg.Visible = false;
				lblLine.Visible = false;
				if (chkOpenErrorAuto.Checked == true && bInteractive)
				{
					Process App = new Process();
					// The error file path is started as a process, so it opens in the program
					// associated with that file type.
					App.StartInfo.FileName = txtErrorFile.Text;
					App.Start();
				}
			}
			else
			{
				lblPrg.Visible = false;
				lblLine.Visible = false;
				// The success message is written to the error file as well, so that file exists
				// after every run.
				addline("Validation returned no errors");
				if (bInteractive)
				{
					MessageBox.Show("Validation returned no errors");
				}
			}
		}	

		/// <summary>
		/// A missing input or schema file is logged and returns at once. A schema that fails to
		/// load is logged and skips reading, but both readers are still closed.
		/// </summary>
		private static bool ValidateFile(string sXML, string sXSD, string sErr, bool bAuto, Label lbl)
		{
			sErrFile = sErr;
			bFoutenGevonden = false;
			nFoutCount = 0;

			// validate input file exits
			FileInfo fi = new FileInfo(sXML);
			if (fi.Exists == false)
			{
				addline("Inputfile " + sXML + " does not exist.");
				bFoutenGevonden = true;
				return bFoutenGevonden ;
			}
			if (File.Exists(sXSD) == false)
			{
				addline("Schemafile " + sXSD + " does not exist.");
				bFoutenGevonden = true;
				return bFoutenGevonden;
			}

			XmlTextReader r = new XmlTextReader(sXML);

			XmlValidatingReader vr = new XmlValidatingReader(r);
			vr.ValidationType = ValidationType.Schema;
			vr.ValidationEventHandler += new ValidationEventHandler (vr_ValidationEventHandler);
			try
			{
				vr.Schemas.Add(null, sXSD);
				// Without a resolver, no external references in the data file are fetched while it is
				// read. Set after the schema is added: set before, Mono's validating reader loads no schema.
				r.XmlResolver = null;
			}
			catch (XmlSchemaException xmlse)
			{
				addline("******** Schema exception ***********");
				addline(xmlse.Message);
				addline("Line: " + xmlse.LineNumber.ToString());
				addline("Col: " + xmlse.LinePosition.ToString());
				bFoutenGevonden = true;
			}
			catch (XmlException xmle)
			{
				addline("******** Xml exception ***********");
				addline(xmle.Message);
				addline("Line: " + xmle.LineNumber.ToString());
				addline("Col: " + xmle.LinePosition.ToString());
				bFoutenGevonden = true;
			}
			catch (Exception exc)
			{
				addline("******** Unexpected exception ***********");
				addline("Exception " + exc.GetType().ToString());
				addline(exc.Message);
				bFoutenGevonden = true;
			}
			if (bFoutenGevonden == false)
			{
				try
				{
					// Read runs before the count check, so with a limit of 100, reading stops
					// after the read during which the count reaches 100.
					while (vr.Read() && nFoutCount < nFoutCountMax)
					{
						if (vr.NodeType == XmlNodeType.Element)
						{
							while (vr.MoveToNextAttribute())
							{
							}
						}

						// Line numbers come from the underlying text reader; the label changes
						// only on multiples of 1000, such as 1000 and 2000.
						int linenr = r.LineNumber;

						if (linenr > 0)
						{
							if (linenr % 1000 == 0 && lbl != null)
							{
								lbl.Text = linenr.ToString();
								lbl.Update();
							}
						}
					}
				}
				catch (XmlException xmle)
				{
					addline("******** Xml exception2 ***********");
					addline(xmle.Message);
					addline("Line: " + xmle.LineNumber.ToString());
					addline("Col: " + xmle.LinePosition.ToString());
					bFoutenGevonden = true;
				}
				catch (Exception exc)
				{
					addline("******** Unexpected exception ***********");
					addline("Exception " + exc.GetType().ToString());
					addline(exc.Message);
					bFoutenGevonden = true;
				}
			}
			vr.Close();
			r.Close();

			return bFoutenGevonden;
		}

		/// <summary>
		/// Reached for each schema warning or error. It marks the run as failed and counts one
		/// error toward the limit.
		/// </summary>
		private static void vr_ValidationEventHandler(object sender, ValidationEventArgs e)
		{
			bFoutenGevonden = true;
			addline("******** Validation Error ***********");
			addline("Severity: " + e.Severity);
			addline("Message: " + e.Message);
			nFoutCount++;
		}

		private static void addline(string sline)
		{
			// Each call opens the file, appends one line and closes it again.
			StreamWriter sw = File.AppendText(sErrFile);
			sw.WriteLine(sline);
			sw.Flush();
			sw.Close();
		}
	}
}
