/*
 * Window that shows the stored private and public PGP keys as armored text, read from the
 * configured key files when it is constructed, and lets the user save either text to an .asc file.
 * Both save buttons go through one loop that reshows the save dialog until the user cancels, picks
 * a file that does not exist, or confirms overwriting one. Closing by either control sets
 * DialogResult to false, which closes a window opened with ShowDialog.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using PGP;
using DORDETEC.Config;

namespace DORDETEC
{
    public partial class ExportPGPKey : Window
    {
        public ExportPGPKey()
        {
            InitializeComponent();
            MouseLeftButtonDown += (sender, e) => { try { DragMove(); } catch (Exception) { } };

            /*                  START INITIALIZATION CODE                */
            PGPPrivateKeyText.Text = PGPTools.SecretKeyToString(PGPTools.ReadPrivateKey(SJConfig.GetPrivateKeyFileName()));
            PGPPublicKeyText.Text = PGPTools.PublicKeyToString(PGPTools.ReadPublicKey(SJConfig.GetPublicKeyFileName()));            
            /*                   END INITIALIZATION CODE                 */
        }

        private void CloseWindowButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DialogResult = false;
        }

    	private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private SaveFileDialog CreateSaveFileDialog()
        {
            return new SaveFileDialog 
            { 
                DefaultExt = ".asc",
                Filter = DORDETEC.Resources.CommonArmoredKeys + " (.asc)|*.asc" 
            };
        }

        private void WriteIntoFile(string content)
        {
            SaveFileDialog saveDlg = CreateSaveFileDialog();
            // The loop ends when the dialog is cancelled or after one write attempt; declining an
            // overwrite starts over with a fresh dialog.
            while (saveDlg.ShowDialog() == true)
            {
                if (File.Exists(saveDlg.FileName))
                {
                    if (Main.MBox.Confirm(DORDETEC.Resources.CommonConfirm, string.Format(DORDETEC.Resources.CommonConfirmFileOverwrite, saveDlg.FileName), DORDETEC.Resources.CommonYes, DORDETEC.Resources.CommonNo) == false)
                    {
                        saveDlg = CreateSaveFileDialog();
                        continue;
                    }
                }
                try
                {
                    // File.Create truncates an existing file, which is why overwriting is
                    // confirmed first; a write error is passed to App.HandleError and the loop
                    // still ends.
                    using (Stream fileStream = File.Create(saveDlg.FileName))
                    {
                        // What gets written is the current text of the box that was passed in,
                        // converted by PGPTools.StringToBytes, not the key objects read at
                        // construction.
                        byte[] data = PGPTools.StringToBytes(content);
                        fileStream.Write(data, 0, data.Length);
                    }
                }
                catch (Exception err)
                {
                    App.HandleError(DORDETEC.Resources.ErrorWritingFile + " - " + err.Message, err);
                }
                break;
            }
        }

        private void PubKeySaveToFile_Click(object sender, RoutedEventArgs e)
        {
            WriteIntoFile(PGPPublicKeyText.Text);
        }

        private void PrivKeySaveToFile_Click(object sender, RoutedEventArgs e)
        {
            WriteIntoFile(PGPPrivateKeyText.Text);
        }
    }
}
