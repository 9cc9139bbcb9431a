/*
 * Manages a list of image files and shows one of them at a time. Dropped files go through
 * AddImage, which refuses duplicates and files that fail to open, then adds a spreadsheet row.
 * Panel and Sheet are read from the splitter, so they follow whatever Splitter is assigned.
 * SetCurrentImage keeps a single image loaded and copies its details to the status bar.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
namespace ProView {
/// <summary>
/// The main form of ProView.
/// </summary>
public class MainForm : System.Windows.Forms.Form {
	private StatusBar status;
	private Splitter splitter;
        private ImgLoader current;
    
	private System.ComponentModel.IContainer components;
    
	public MainForm() {
		InitializeComponent();
		
		// KeyPreview lets OnKeyDown see shortcuts even when a child control has focus.
		KeyPreview = true;
		this.AllowDrop = true;
		
		this.Text="ProView v0.1a";
		
		// Add the vertical Splitter Ctrl
		splitter = new Splitter(this);
		this.Controls.Add(splitter);
		
		// Add the status bar ctrl at the bottom
		status = new StatusBar();
		this.Controls.Add(status);
	}
	
	public Splitter Splitter {
		set {
			splitter=value;
		}
		get {
			return splitter;
		}
	}
	
	// Embedded ctrls
	
	/// <summary>
	/// Returns the image panel.
	/// </summary>
	public ImgPanel Panel {
		get {
			return splitter.Panel;
		}
	}
	
	/// <summary>
	/// Returns the spreadsheet.
	/// </summary>
	public Spreadsheet Sheet {
		get {
			return splitter.Sheet;
		}
	}
	
	/// <summary>
	/// Returns the status bar.
	/// </summary>
	public StatusBar Status {
		get {
			return status;
		}
	}
	
	protected override void OnKeyDown(KeyEventArgs e) {
		// Only Control with no other modifier matches, so Ctrl+Shift+F falls through unhandled.
		if(ModifierKeys == Keys.Control) {
			switch(e.KeyCode) {
				case Keys.F:
					Panel.ZoomFit = true;
					e.Handled=true;
					break;
				case Keys.R:
					// On an empty sheet Ctrl+R is left unhandled and no prompt appears; with rows
					// it counts as handled even if the user answers No.
					if(Sheet.Rows.Count > 0) {
						DialogResult d = MessageBox.Show("Do you want to rename all files?","Rename Files?",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button1);
						if(d == DialogResult.Yes) {
							Sheet.RenameFiles();
						}
						e.Handled=true;
					}
					break;
			}
		}
	}
	
	protected override void OnDragEnter(DragEventArgs e) {
		if(e.Data.GetDataPresent(DataFormats.FileDrop))
			e.Effect = DragDropEffects.Copy;
		else
			e.Effect = DragDropEffects.None;
	}
	
	protected override void OnDragDrop(DragEventArgs e) {
		string[] files = (string[])e.Data.GetData ( DataFormats.FileDrop );
		for(int i=0;i<files.Length;i++) {
			AddImage(files[i]);
		}
	}
	
	public void AddImage(string file) {
		for(int i=0;i<Sheet.Rows.Count;i++) {
			// Each row stores its ImgLoader in the "reference" column; paths are matched by
			// case-sensitive string equality.
			ImgLoader listed = (ImgLoader)Sheet["reference",i].Value;
			if(file == listed.FullPath) {
				MessageBox.Show("The file is already in the list. It won't be added.\n\n"+file);
				return;
			}
		}
	
		ImgLoader img = new ImgLoader(file);
		ImgLoader.TiffError error = img.Open();
		// Any value other than None is shown by name and the file is not added.
		if(error == ImgLoader.TiffError.None) {
			Sheet.AddRow(img);
		} else {
			MessageBox.Show("Error: "+error.ToString()+"\n\n"+file);
		}
	}
	
	public void SetCurrentImage(ImgLoader img) {
		// The old image, if any, is unloaded before the new one loads.
		if(current != null)
			current.Unload();
		
		current = img;
		current.Load();
    	
		Panel.Image = current;
		
		// ShowStatus is set on every call, and nothing in this form clears it.
		status.ShowStatus = true;
		status.FileName   = current.FileName;
		status.Resolution = current.Resolution;
		status.FileSize	  = current.FileSize;
	}

	protected override void Dispose( bool disposing ) {
		if( disposing ) {
			if(components != null)
				components.Dispose();
		}
		// The base disposal runs whether or not disposing is true.
		base.Dispose( disposing );
	}


	private void InitializeComponent()
	{
		this.SuspendLayout();
		// 
		// MainForm
		// 
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		this.ClientSize = new System.Drawing.Size(634, 470);
		this.Name = "MainForm";
		this.Text = "ProView";
		this.ResumeLayout(false);
	}
}
}
