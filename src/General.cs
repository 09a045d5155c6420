using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;

namespace TelraLin.DataManager
{
    public static class General
    {

        #region Methods

        /// <summary>
        /// Converstion JsonString -> JArray -> DataTable, avec la gestion des PicklistValues
        /// </summary>
        /// <param name="jsonString"></param>
        /// <returns></returns>
        public static DataTable ConvertJsonToDatatable(string jsonString)
        {
            DataTable dt = new DataTable();
            // on lit le APIName dans le JSON
            string tableName = ((JObject)JsonConvert.DeserializeObject(jsonString))["APIName"].Value<string>();

            // on donne le nom de l'objet à la datatable pour le récuperer lors des callback
            dt.TableName = tableName;
            //on recupere les "index"
            string inp = jsonString.Substring(jsonString.IndexOf('[') + 1);
            string fixedString = inp;
            // on modifie le string pour ne pas recupérer les picklistValues
            if (inp.IndexOf("\"PicklistValues\":[{") >= 0)
            {
                fixedString = "";
                while (inp.IndexOf("\"PicklistValues\":[{") >= 0)
                {
                    fixedString += inp.Substring(0, inp.IndexOf("\"PicklistValues\":[{"));
                    inp = inp.Substring(inp.IndexOf("\"PicklistValues\":[{"));
                    inp = inp.Substring(inp.IndexOf("}]") + 2);
                    fixedString += "\"PicklistValues\":null";
                }
                fixedString += inp;
            }
            string[] rows = Regex.Split(fixedString.Replace("[", "").Replace("]", ""), "},{");
            List<string> FieldsList = new List<string>();

            //on recupere les colonnes unique
            foreach (string r in rows)
            {
                string[] parts = Regex.Split(r.Replace("{", "").Replace("}", ""), ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)");

                foreach (string p in parts)
                {
                    try
                    {
                        int idx = p.IndexOf(":");
                        // idx - 1 cuts the closing quote of the key. For "Id":"5", idx is 4 and
                        // the key is "Id before the quotes are removed.
                        string key = p.Substring(0, idx - 1);
                        if (!FieldsList.Contains(key))
                        {
                            FieldsList.Add(key.Replace("\"", ""));
                        }
                    }
                    catch (Exception)
                    {
                        throw new Exception(String.Format("Error Parsing Column Name : {0}", p));
                    }
                }
                break;
            }

            //on remplie la datatable
            foreach (string c in FieldsList)
            {
                dt.Columns.Add(c);
            }

            //on boucle sur les lignes en splitant chaque element
            foreach (string r in rows)
            {
                string[] parts = Regex.Split(r.Replace("{", "").Replace("}", ""), ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)");
                DataRow dr = dt.NewRow();


                foreach (string p in parts)
                {
                    try
                    {
                        int idx = p.IndexOf(":");
                        string key = p.Substring(0, idx - 1).Replace("\"", "");
                        string value = p.Substring(idx + 1).Replace("\"", "");
                        dr[key] = value;
                    }
                    catch (Exception) { }
                }
                dt.Rows.Add(dr);
            }
            // on retourne la datatable
            return dt;
        }

        #endregion
    }
}
