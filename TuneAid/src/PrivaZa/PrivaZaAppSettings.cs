/*
 * Keeps application settings as columns of a single row in the "AppSettings" table and saves the
 * whole DataSet as XML at settingsFilePath, which must be set before any load, save or lookup.
 * getSetting rereads the file on every call, and setSetting writes the first row, creating it when
 * the table is empty, then saves at once.
 */
using System.Data;
using System.IO;

namespace PrivaZa
{
    public class PrivaZaAppSettings : DataSet
    {
        public DataTable settings;

        public string settingsFilePath;

        public PrivaZaAppSettings()
        {
            this.DataSetName = "PrivaZa";
            this.settings = this.Tables.Add("AppSettings");
        }

        public bool loadSettings()
        {
            if (File.Exists(this.settingsFilePath))
            {
                // Empties every table first, so reading the file replaces the rows instead of
                // appending copies of them.
                this.Clear();
                this.ReadXml(this.settingsFilePath, XmlReadMode.IgnoreSchema);
                this.settings = this.Tables["AppSettings"];

                return true;
            }
            else
                return false;
        }

        public void saveSettings()
        {
            this.WriteXml(this.settingsFilePath, XmlWriteMode.IgnoreSchema);
        }

        public object getSetting(string key)
        {
            DataRow r = null;

            this.loadSettings();

            if (this.settings.Rows.Count > 0)
            {
                r = this.settings.Rows[0];
                // The key must name a column of the table, because the DataRow indexer throws for
                // an unknown column name.
                return r[key];
            }
            else
                return null;
        }

        public void setSetting(string key, object value)
        {
            DataRow r = null;

            if (this.settings.Rows.Count == 0)
            {
                r = this.settings.NewRow();
                r[key] = value;
                this.settings.Rows.Add(r);
            }
            else
            {
                r = this.settings.Rows[0];
                r[key] = value;
            }
            this.saveSettings();
        }
    }
}
