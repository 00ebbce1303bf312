using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DORDETEC.Config;
using System.Threading;
using System.Windows.Threading;
using DORDETEC.Main;

namespace DORDETEC
{
    /// <summary>
    /// Window that allows creation of PGP keys for encryption.
    /// </summary>
	public partial class CreatePGPKey : Window
	{
		public bool usePassword { get; set; }
		private bool xSavePassword;
		public bool savePassword 
		{
			get { return xSavePassword; }
			set
			{
				// Setting true only takes effect if the user confirms the warning. If they
				// decline, the field keeps its old value.
				if (value == true)
				{
					var result = DORDETEC.Main.MBox.Confirm(DORDETEC.Resources.CapsWarnin, DORDETEC.Resources.PGPSavePasswordWarning, DORDETEC.Resources.CommonYes, DORDETEC.Resources.CommonNo);
					if (result == true)
					{
						xSavePassword = true;
						return;
					}
				}
				else
				{
					xSavePassword = false;
				}
			}
		}



	    public CreatePGPKey()
	    {
	      this.InitializeComponent();

		  // DragMove is what lets the user move this borderless window. Its exceptions are
		  // swallowed.
		  this.MouseLeftButtonDown += delegate
			  {
				  try {
					  this.DragMove();
				  }
				  catch (Exception) {
				  }
			  };
	    }


        /// <summary>
        /// Closes the window with a negative result.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CloseWindowButton_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DialogResult = false;
        }

		/// <summary>
		/// Wrapper for the dispatch function.
		/// </summary>
		/// <param name="act"></param>
		private void Dispatch(Action act)
		{
			this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, act);
		}


		/// <summary>
		/// Creates a thread and begins the key generation process.
		/// </summary>
		/// <param name="data"></param>
		private void BGCreateKey(KeyData data)
		{
			Thread worker = new Thread(CreateKeyProcess);
			worker.Start(data);
			// Spins until the worker thread reports alive, or has already ended. The worker is not
			// joined, so the click handler returns while generation runs in the background.
			do
			{ }
			while (!worker.IsAlive && !worker.Join(0)) ;
		}

		/// <summary>
		/// Create KeyPair.
		/// </summary>
		/// <param name="data"></param>
		private void CreateKeyProcess(object data) 
		{
			KeyData keyData = data as KeyData;

			try {
				// Runs on the worker thread, so UI work must go back through Dispatch. A null pass
				// reaches CreateKeyPair when no password protection is chosen.
				PGP.PGPTools.CreateKeyPair(keyData.privKeyFile, keyData.pubKeyFile, keyData.ident, keyData.pass, keyData.keyLen);
				Dispatch(() => FinalizeKeyCreation(keyData));
			}
			catch (Exception e) {
				// Runs on the UI thread, so the wait window is closed before the error is
				// reported. Otherwise it would stay open after a failure.
				Dispatch(() =>
					{
						WaitWindow.StopWait();
						App.HandleError(DORDETEC.Resources.ErroPGPCreateKeyPair + " - " + e.Message, e);
					});
			}
		}
		
		/// <summary>
		/// Closing code after key generation is successful.
		/// </summary>
		private void FinalizeKeyCreation(KeyData data)
		{
			App.configuration.UserProfile.pgpConfigured = true;
            // The passphrase is stored only when both checkboxes are set. Saving alone, without a
            // password, stores nothing.
            if ( usePassword && savePassword ) {
				App.configuration.UserProfile.pgpPassword = data.pass;
			}
			App.SaveConfig();
			
			WaitWindow.StopWait();
			MBox.Show(DORDETEC.Resources.CommonMessage, DORDETEC.Resources.PGPKeysCreatedMessage);
			DialogResult = true;
		}


		/// <summary>
		/// The next button was clicked.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
	    private void NextButton_Click(object sender, System.Windows.RoutedEventArgs e)
	    {
			string pubKeyDir = SJConfig.GetSettingsDir();
			try {
				// The settings directory must exist before the key files are written there.
				if ( !System.IO.Directory.Exists(pubKeyDir) ) {
					System.IO.Directory.CreateDirectory(pubKeyDir);
				}
			}
			catch (Exception ex) {
				App.HandleError(DORDETEC.Resources.ErrorCreatingDirectory + " - " + ex.Message, ex);
				return;
			}

			if (System.Text.RegularExpressions.Regex.IsMatch(PgpKeyId.Text, @"\p{IsCyrillic}")) {
				PgpKeyId.Focus();
				Main.MBox.Error(DORDETEC.Resources.ErrorPGPCyrrilic);
				return;
			}

			if (System.Text.RegularExpressions.Regex.IsMatch(PgpKeyEmail.Text, @"\p{IsCyrillic}")) {
				PgpKeyEmail.Focus();
				Main.MBox.Error(DORDETEC.Resources.ErrorPGPCyrrilic);
				return;
			}

			if (System.Text.RegularExpressions.Regex.IsMatch(PasswordTextBox.Password, @"\p{IsCyrillic}")) {
				PasswordTextBox.Focus();
				Main.MBox.Error(DORDETEC.Resources.ErrorPGPCyrrilic);
				return;
			}

			if ( PgpKeyId.Text.Length == 0 ) {
				Main.MBox.Error(DORDETEC.Resources.ErrorInvalidKeyName);
				PgpKeyId.Focus();
				return;
			}

			if ( PgpKeyEmail.Text.Length == 0 ) {
				Main.MBox.Error(DORDETEC.Resources.ErrorInvalidKeyEmail);
				PgpKeyEmail.Focus();
				return;
			}

			// The minimum of 6 characters applies only when a password is used. An unprotected key
			// needs no password.
			if ( usePassword && PasswordTextBox.Password.Length < 6 ) {
				Main.MBox.Error(DORDETEC.Resources.ErrorShortKeyPassword);
				PasswordTextBox.Focus();
				return;
			}

			// Checked even when usePassword is false. Text typed into the boxes must still match,
			// although it is then ignored.
			if ( PasswordTextBox.Password != PasswordRepeatTextBox.Password ) {
				Main.MBox.Error(DORDETEC.Resources.ErrorPasswordMatch);
				PasswordTextBox.Focus();
				return;
			}

			// All OK, save here
			string privKeyFile = SJConfig.GetPrivateKeyFileName();
			string pubKeyFile = SJConfig.GetPublicKeyFileName();
			string id = PgpKeyId.Text + " <" + PgpKeyEmail.Text + ">";
			string pass = null;
			if ( usePassword ) {
				pass = PasswordTextBox.Password;
			}

			WaitWindow.Wait(DORDETEC.Resources.CommonCreateKeyWait);

			ComboBoxItem s = KeyLength.SelectedItem as ComboBoxItem;
			// The combo box items are all numeric (1024, 2048 or 4096), so the parse succeeds
			// while an item is selected.
			int keyLen = int.Parse(s.Content.ToString());

			KeyData data = new KeyData
				{
					privKeyFile = privKeyFile,
					pubKeyFile = pubKeyFile,
					ident = id,
					pass = pass,
					keyLen = keyLen
				};

			BGCreateKey(data);
	    }


		private class KeyData
		{
			public string privKeyFile;
			public string pubKeyFile;
			public string ident;
			public string pass;
			public int keyLen;
		}


		private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			DialogResult = false;
		}

		private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
		{
			PgpKeyId.Focus();
		}
	}

}
