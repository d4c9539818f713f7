/*
 * Confirms a finished export by showing the file's name, full path, format, completion time and
 * size, then offers to open the file, reveal it in Explorer, or dismiss the window. The
 * constructor fills the text fields once, and the stored path is reused by the button handlers.
 * Each handler closes the window whether its action succeeds or not.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace SEOTool.Views
{
    public partial class ExportSuccessWindow : Window
    {
        private readonly string _filePath;

        public ExportSuccessWindow(string filePath, string formatDescription, DateTime completionTime)
        {
            InitializeComponent();
            _filePath = filePath;

            // FileInfo can throw for a malformed or inaccessible path; the catch block fills the
            // same fields from the raw path string instead.
            try
            {
                var info = new FileInfo(filePath);
                TxtFileName.Text = info.Name;
                TxtSavedPath.Text = info.FullName;
                TxtFormat.Text = formatDescription;
                TxtTimestamp.Text = completionTime.ToString("yyyy-MM-dd HH:mm:ss");

                // A file that no longer exists shows as "0 B" instead of causing an error.
                long size = info.Exists ? info.Length : 0;
                TxtFileSize.Text = FormatBytes(size);
            }
            catch (Exception)
            {
                // Fallback to the path string if the file cannot be inspected
                TxtFileName.Text = Path.GetFileName(filePath);
                TxtSavedPath.Text = filePath;
                TxtFormat.Text = formatDescription;
                TxtTimestamp.Text = completionTime.ToString("yyyy-MM-dd HH:mm:ss");
                TxtFileSize.Text = "Unknown size";
            }
        }

        /// <summary>
        /// Uses 1024-based units; for example, 1536 gives "1.5 KB" and 5242880 gives "5.00 MB".
        /// Anything of 1 MB or more stays in MB.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024)
            {
                return $"{bytes} B";
            }
            else if (bytes < 1024 * 1024)
            {
                return $"{bytes / 1024.0:F1} KB";
            }
            else
            {
                return $"{bytes / (1024.0 * 1024.0):F2} MB";
            }
        }

        private void BtnOpenFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (File.Exists(_filePath))
                {
                    // UseShellExecute lets the shell open the file with its associated program
                    // rather than trying to run it as an executable.
                    new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = _filePath,
                            UseShellExecute = true
                        }
                    }.Start();
                }
                else
                {
                    MessageBox.Show(this, "The exported file could not be found.", "File Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Could not open file: {ex.Message}", "Error Opening File", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs in finally, so the window closes even after an error message has been
                // shown.
                Close();
            }
        }

        private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (File.Exists(_filePath))
                {
                    // The /select switch opens the containing folder with the file highlighted;
                    // the path is quoted so that spaces in it do not break the argument.
                    Process.Start("explorer.exe", $"/select,\"{_filePath}\"");
                }
                else
                {
                    // If the file is gone, this falls back to opening its folder, provided that
                    // folder still exists.
                    string? dir = Path.GetDirectoryName(_filePath);
                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    {
                        Process.Start("explorer.exe", $"\"{dir}\"");
                    }
                    else
                    {
                        MessageBox.Show(this, "The export directory could not be located.", "Directory Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Could not open directory: {ex.Message}", "Error Opening Folder", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Close();
            }
        }

        private void BtnLater_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
