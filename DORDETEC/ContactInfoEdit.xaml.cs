/*
 * Shows an agsXMPP vCard in a set of fields and can also build a new vCard from those fields.
 * RefreshData copies the card into the controls. Editable switches the fields between read-only
 * and editable, and setting it to true drops the current card. OK builds a new Vcard from the
 * fields only when vcard is null, so after the window closes the caller reads the public vcard
 * field to get either the original card or the newly built one. Because the constructor already
 * fills the fields, setting Editable to true afterwards leaves the old values visible for editing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using agsXMPP.protocol.iq.vcard;

namespace DORDETEC
{
    public partial class ContactInfoEdit : Window
    {
        public Vcard vcard;

        public bool Editable
        {
            // Only NickTextbox is checked. The setter keeps every field in step with it, so it
            // stands for all of them.
            get
            {
                if (NickTextbox.IsReadOnly == true)
                    return false;
                else
                    return true; 
                
            }
            set
            {
                // Setting true makes vcard null, which is what lets OKButton_Click build a new
                // card. Setting false leaves the current card in place.
                if (value == true)
                    vcard = null;
                NickTextbox.IsReadOnly = !value;
                NameTextbox.IsReadOnly = !value;
                FullNameTextbox.IsReadOnly = !value;
                DescriptionTextbox.IsReadOnly = !value;
                // The date picker is switched through IsEnabled, so it takes value itself rather
                // than the negated read-only flag.
                DobDatePicker.IsEnabled = value;
                UrlTextbox.IsReadOnly = !value;
                CompanyTextbox.IsReadOnly = !value;
                RoleTextbox.IsReadOnly = !value;
            }
        }

        public ContactInfoEdit(Vcard vcard)
        {
            InitializeComponent();
            this.MouseLeftButtonDown += delegate { try { DragMove(); } catch (Exception ex) { } };
            this.vcard = vcard;
            RefreshData(); 
        }
        public void RefreshData()
        {
            // With a null card nothing is touched, and the controls keep their current text.
            if (vcard != null)
            {
                JIDTextbox.Text = vcard.JabberId.Bare;
                if (vcard.Nickname != null)
                    NickTextbox.Text = vcard.Nickname;
                else
                    NickTextbox.Text = "";
                if (vcard.Name != null)
                {
                    // Family, middle and given names are joined with spaces, and Trim removes
                    // leftover spaces at the ends. For example, Family "Smith" with null middle
                    // and given names gives "Smith  ", which becomes "Smith".
                    NameTextbox.Text = vcard.Name.Family + " " + vcard.Name.Middle + " " + vcard.Name.Given;
                    NameTextbox.Text = NameTextbox.Text.Trim();
                }
                else
                    NameTextbox.Text = ""; 
                if (vcard.Fullname != null)
                    FullNameTextbox.Text = vcard.Fullname;
                else
                    FullNameTextbox.Text = "";
                if (vcard.Description != null)
                    DescriptionTextbox.Text = vcard.Description;
                else
                    DescriptionTextbox.Text = "";
                DobDatePicker.SelectedDate = vcard.Birthday;
                if (vcard.Url != null)
                    UrlTextbox.Text = vcard.Url;
                else
                    UrlTextbox.Text = "";
                if (vcard.Organization != null)
                {
                    if (vcard.Organization.Name != null)
                    {
                        string company = vcard.Organization.Name;
                        // The unit is added after the organization name with a space, so Name
                        // "North" and Unit "Sales" show as "North Sales". A missing unit shows the
                        // name alone.
                        if (vcard.Organization.Unit != null)
                        {
                            company += " " + vcard.Organization.Unit;
                        }
                        CompanyTextbox.Text = company;
                    }
                }
                else
                    CompanyTextbox.Text = "";
                if (vcard.Role != null)
                    RoleTextbox.Text = vcard.Role;
                else
                    RoleTextbox.Text = "";
            }
        }
        private void CloseWindowButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            if (vcard == null)
            {
                // The new card puts the whole name field into Family and the whole company field
                // into Organization.Name; neither is split back into parts. Birthday is set only
                // when a date was picked.
                vcard = new Vcard();
                vcard.JabberId = new agsXMPP.Jid(JIDTextbox.Text);
                vcard.Name = new agsXMPP.protocol.iq.vcard.Name();
                vcard.Name.Family = NameTextbox.Text;
                vcard.Nickname = NickTextbox.Text;
                vcard.Fullname = FullNameTextbox.Text;
                vcard.Description = DescriptionTextbox.Text;
                vcard.Url = UrlTextbox.Text;
                vcard.Organization = new agsXMPP.protocol.iq.vcard.Organization();
                vcard.Organization.Name = CompanyTextbox.Text;
                vcard.Role = RoleTextbox.Text;
                if (DobDatePicker.SelectedDate != null)
                    vcard.Birthday = DobDatePicker.SelectedDate.Value; 
            }
            // When a card already existed, OK just closes, and the field contents are not read
            // back.
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
