using System;
using System.Windows.Forms;

namespace ProView {

  /// <summary>
  /// Class that extends the StatusStrip with a few custom items for a statusbar which is needed in the bottom of the ProView.
  /// </summary>
  public class StatusBar : StatusStrip {

    // =========================
    // Attributes
    // =========================

    ToolStripStatusLabel fileName;
    ToolStripStatusLabel resolution;
    ToolStripStatusLabel fileSize;
    ToolStripStatusLabel scalePercent;

    // =========================
    // Constructors
    // =========================

    /// <summary>
    /// Constructor
    /// </summary>
    public StatusBar() : base() {

      // creates
      fileName = new ToolStripStatusLabel();
      fileName.Visible = false;
      fileName.BorderSides = ToolStripStatusLabelBorderSides.Right;

      resolution = new ToolStripStatusLabel();
      resolution.Visible = false;
      resolution.BorderSides = ToolStripStatusLabelBorderSides.Right;

      fileSize = new ToolStripStatusLabel();
      fileSize.Visible = false;
      fileSize.BorderSides = ToolStripStatusLabelBorderSides.Right;

      scalePercent = new ToolStripStatusLabel();
      scalePercent.Visible = false;
      scalePercent.BorderSides = ToolStripStatusLabelBorderSides.Right;

      // adds
      Items.Add(fileName);
      // The items are added in the order name, size, resolution, zoom, which is the order shown,
      // not the order they were created in.
      Items.Add(fileSize);
      Items.Add(resolution);
      Items.Add(scalePercent);

    }

    // =========================
    // Properties
    // =========================

    // For showing the statusbar with relevant information
    public bool ShowStatus {
      // This property can only be set, and it shows or hides all four labels together. All of them
      // start hidden.
      set {
        fileName.Visible = value;
        resolution.Visible = value;
        fileSize.Visible = value;
        scalePercent.Visible = value;
      }
    }

    // The filename
    public string FileName {
      set {
        fileName.Text = value;
      }
    }

    // The filesize
    public long FileSize {
      set {
        fileSize.Text = ConvertBytesToHumanReadable(value);
      }
    }

    // the Resolution in WIDTHxHEIGH format
    public string Resolution {
      set {
        resolution.Text = value;
      }
    }

    // The percentage of the scalering used
    public string ScalePercent {
      set {
        // The caller passes the number only, because the percent sign is added here.
        scalePercent.Text = value + "%";
      }
    }

    /// <summary>
    /// This method converts bytes to a human readable format (KB, MB, GB).
    /// Code inspiration from here: http://stackoverflow.com/questions/281640/how-do-i-get-a-human-readable-file-size-in-bytes-abbreviation-using-net
    /// </summary>
    /// <param name="size">The size in bytes</param>
    /// <returns>A string in the B, KB, MB, GB format rounded to two decimals.</returns>
    private string ConvertBytesToHumanReadable(long size) {
      String[] sizes = { "B", "KB", "MB", "GB" };
      double len = size;
      int order = 0;
      // The loop stops at GB, so anything larger stays in GB, for example 2048 GB shows as 2048GB.
      // Negative and zero sizes never divide and are shown in B.
      while (order < sizes.Length - 1) {
        if (len / 1024 < 1)
          break;
        len = len / 1024;
        order++;
      }

      // Rounds to two decimals with no space before the unit, so 1536 bytes gives 1.5KB and
      // 1048576 gives 1MB. The number format follows the current culture.
      return Math.Round(len, 2) + sizes[order];

    }
  }

}
