using System;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using CYQ.Data;

namespace Adf.ServerBiz
{
    public static class ServerClass
    {
        /// <summary>The saved settings row of the table name in ServerConfig.xml beside the program, or null.</summary>
        public static DataRow ReadDataTable(string name)
        {
            string file = Path.Combine(Application.StartupPath, "ServerConfig.xml");
            if (!File.Exists(file))
            {
                return null;
            }
            var set = new DataSet();
            set.ReadXml(file);
            DataTable table = set.Tables[name];
            return table != null && table.Rows.Count > 0 ? table.Rows[0] : null;
        }

        /// <summary>"" when the connection opens and answers, else the error text.</summary>
        public static string ConnectTest(string conn)
        {
            try
            {
                using (MAction action = new MAction("select 1 as ok", conn))
                {
                    action.Select();
                }
                return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>Uploads the file (multipart form) to url and returns the answer, or the error text.</summary>
        public static string HttpPostByFile(string url, string filePath, string token)
        {
            try
            {
                using (var client = new WebClient())
                {
                    return Encoding.UTF8.GetString(client.UploadFile(url, "POST", filePath));
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
