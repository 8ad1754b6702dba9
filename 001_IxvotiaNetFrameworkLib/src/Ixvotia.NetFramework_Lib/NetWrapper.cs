/*
 * Two static WPF helpers: one registers a lock so a bound collection can be changed from other
 * threads, and the other asks the user to pick a file, with CSV files as the first filter.
 */
using System;
using System.Windows.Data;

namespace Ixvotia.NetFramework_Lib
{
    public class NetWrapper
    {
        /// <summary>
        /// Whenever the caller changes the collection, it must hold this same lockObject, because
        /// WPF takes that lock when it reads the collection.
        /// </summary>
        public static void EnableCollectionSync(System.Collections.IEnumerable collection, object lockObject)
        {
            BindingOperations.EnableCollectionSynchronization(collection, lockObject);
        }

        public static string SelectFileDialog(string initialDirectory, string title)
        {
            string BrowsedFile = null;

            // Create OpenFileDialog 
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

            // Set filter for file extension and default file extension 
            dlg.Filter = "csv files (*.csv)|*.csv|All files (*.*)|*.*";

            dlg.InitialDirectory = initialDirectory;
            dlg.Title = title;            

            // Display OpenFileDialog by calling ShowDialog method 
            Nullable<bool> result = dlg.ShowDialog();

            // ShowDialog returns true only when the user confirms a file; on cancel, BrowsedFile
            // stays null and null is returned.
            if (result == true)
            {
                BrowsedFile = dlg.FileName;
            }

            return BrowsedFile;
        }      
    }
}
