/*
 * A grid bound to a DataTable that lists loaded images, with each row keeping its ImgLoader in a
 * hidden "reference" column. Double-click or Enter asks MainForm to show an image. RenameFiles
 * moves files to the names typed in "New File Name" and updates the rows.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ProView {
	public class Spreadsheet : DataGridView {

		private MainForm main;
		private DataTable data;

		public Spreadsheet( MainForm parent ) {
			main = parent;
			this.Dock = DockStyle.Fill;
			this.AllowUserToAddRows = false;
			this.AllowUserToResizeRows = false;
			this.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.AllowUserToResizeColumns = true;
			this.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
			this.RowHeadersVisible = false;
			this.EditMode = DataGridViewEditMode.EditOnEnter;
			data = new DataTable();
			SetupGridView();
		}
		/// <summary>
		/// Only "New File Name" is editable; "#" must be unique.
		/// </summary>
		private void SetupGridView() {
			data.Columns.Add( "#" );
			data.Columns["#"].DataType = typeof( int );
			data.Columns["#"].Unique = true;
			data.Columns["#"].ReadOnly = true;

			data.Columns.Add( "Size" );
			data.Columns["Size"].DataType = typeof( string );
			data.Columns["Size"].ReadOnly = true;

			data.Columns.Add( "File" );
			data.Columns["File"].DataType = typeof( string );
			data.Columns["File"].ReadOnly = true;

			data.Columns.Add( "New File Name" );
			data.Columns["New File Name"].DataType = typeof( string );
			data.Columns["New File Name"].ReadOnly = false;

			data.Columns.Add( "reference" );
			data.Columns["reference"].DataType = typeof( ImgLoader );
			data.Columns["reference"].ReadOnly = true;

			this.DataSource = data;
		}
		/// <summary>
		/// Widths and visibility are set here because the grid's columns are generated when the
		/// table is bound.
		/// </summary>
		protected override void OnDataBindingComplete( DataGridViewBindingCompleteEventArgs e ) {
			base.OnDataBindingComplete( e );
			this.Columns["#"].FillWeight = 1.0f;
			this.Columns["#"].MinimumWidth = 30;
			this.Columns["reference"].Visible = false;
			this.Columns["Size"].FillWeight = 1.0f;
			this.Columns["Size"].MinimumWidth = 60;
		}
		protected override void OnCellDoubleClick( DataGridViewCellEventArgs e ) {
			if ( e.RowIndex >= 0 ) {
				ImgLoader img = (ImgLoader)this["reference", e.RowIndex].Value;
				main.SetCurrentImage( img );
			}
		}
		/// <summary>
		/// Numbers are 1-based, following the current row count.
		/// </summary>
		public void AddRow( ImgLoader img ) {
			int i = data.Rows.Count + 1;
			data.Rows.Add( i, img.PrintSize, img.FileName, null, img );
		}
		/// <summary>
		/// Tries "name (2)", "name (3)" and onward, returning the first path not on disk. With
		/// scan.tif and scan (2).tif present, it returns scan (3).tif.
		/// </summary>
		private string AutoNumberFile( string folder, string fileName, string extension ) {
			for ( ulong i = 2; i < ulong.MaxValue; ++i ) {
				string fn = fileName + " (" + i.ToString() + ")";
				string path = folder + "\\" + fn + extension;
				if ( !File.Exists( path ) )
					return path;
			}
			MessageBox.Show( "Couldn't auto number this file.\n\n" + folder + fileName + extension );
			return null;
		}
		/// <summary>
		/// Invalid file-name characters are removed, and rows with an empty or unchanged name are
		/// skipped. An untouched cell holds DBNull, whose text is empty.
		/// </summary>
		public void RenameFiles() {
			for ( int r = 0; r < Rows.Count; ++r ) {
				ImgLoader img = (ImgLoader)this["reference", r].Value;
				string folder = Path.GetDirectoryName( img.FullPath );
				string newName = this["New File Name", r].Value.ToString();
				string ext = Path.GetExtension( img.FileName );
				foreach ( char c in Path.GetInvalidFileNameChars() )
					newName = newName.Replace( c.ToString(), "" );
				string newFilePath = folder + "\\" + newName + ext;
				if ( newName != "" && newName + ext != img.FileName ) {
					if ( File.Exists( newFilePath ) ) {
						newFilePath = AutoNumberFile( folder, newName, ext );
					}
					if ( newFilePath != null ) {
						try {
							File.Move( img.FullPath, newFilePath );
						}
						catch ( Exception ex ) when ( ex is IOException || ex is UnauthorizedAccessException ) {
							MessageBox.Show( "The file could not be renamed.\n\nOld file name:\n" + img.FileName + "\n\nNew file name:\n" + newFilePath + "\n\n" + ex.Message, "Error Renaming File", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1 );
						}
						finally {
							// Success is judged by whether the target exists afterwards. The File
							// column is briefly made writable so the new name can be shown, and
							// the typed name is cleared.
							if ( File.Exists( newFilePath ) ) {
								img.FullPath = newFilePath;
								data.Columns["File"].ReadOnly = false;
								this["File", r].Value = img.FileName;
								data.Columns["File"].ReadOnly = true;
								this["New File Name", r].Value = null;
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Enter shows the image of the row below the first selected cell, nothing on the last row,
		/// and then passes the key to the grid's own handling.
		/// </summary>
		protected override bool ProcessCmdKey( ref Message msg, Keys keyData ) {
			if ( keyData == Keys.Return && this.SelectedCells.Count > 0 ) {
				int row = this.SelectedCells[0].RowIndex;
				if ( row < Rows.Count - 1 ) {
					ImgLoader img = (ImgLoader)this["reference", row + 1].Value;
					main.SetCurrentImage( img );
				}
			}
			return base.ProcessCmdKey( ref msg, keyData );
		}
	}
}
