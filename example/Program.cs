namespace KBAdvancedAltTab.Example
{
    using System;
    using System.Windows.Forms;

    // Plays the calling program: a KBMDIForm as the MDI parent, with a few plain children.
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            KBMDIForm form = new KBMDIForm { Text = "KBAdvancedAltTab example" };
            foreach (string title in new[] { "Letters", "Invoices", "Contacts", "Notes" })
            {
                new Form { Text = title, MdiParent = form }.Show();
            }

            Application.Run(form);
        }
    }
}
