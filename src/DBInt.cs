/*
 * Gives the application its SQL Server access. Each instance builds a login from the server named
 * in a configuration file under Settings.Default.TadbirPath and the user and password kept in
 * Settings, and it keeps showing FrmDataBaseInfo until a test connection opens or the user
 * cancels. Most methods read or change __TaxPayersRepOps__ rows, filtered by the TaxId prefix in
 * RunTimeData.MemoryId and by a sandbox flag taken from RunTimeData.ServerUrl. The rest read
 * invoice, article, merchandise, fiscal period and company data, and SetUpDB alters functions,
 * columns and an index. Commands run on the shared connection, opened and closed around each one,
 * or through adapters built from connectionString.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GaldaFen.Properties;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Data;
using SPPC.CPConvertor;
using System.Globalization;
using System.Security.Principal;

namespace GaldaFen
{
    /// <summary>
    /// An instance works against one catalog, fixed in its constructor. getDBList reaches the
    /// system database by naming it inside the query. InsertTaxPayersRepOps does not use the
    /// catalog of the instance: it opens its own connection to RunTimeData.SelectedDB.
    /// </summary>
    class DBInt
    {
        private string server = "";
        /// <summary>
        /// Shared by most methods, which open it just before their command and close it right
        /// after, so it is expected to be closed on entry. SqlConnection.Open throws
        /// InvalidOperationException if the connection is already open, so two such calls must not
        /// run at the same time.
        /// </summary>
        private SqlConnection connection;
        private SqlConnectionStringBuilder SqlConnectionStringBuilder;
        /// <summary>
        /// Used by the SqlDataAdapter-based methods, each of which opens and closes its own
        /// connection from this string rather than touching the shared one. It is rebuilt on each
        /// retry in the constructor.
        /// </summary>
        private string connectionString = "";
        /// <summary>
        /// setSysDBName has to run first, because an empty DataBaseName falls back to
        /// RunTimeData.SysDBName. Errors from reading the configuration file are not caught here,
        /// so they propagate to whoever creates the instance.
        /// </summary>
        public DBInt(string DataBaseName = "")
        {
            setSysDBName();
            // An explicit name wins. For "" the catalog is RunTimeData.SelectedDB, or
            // RunTimeData.SysDBName when SelectedDB is null; a non-null but empty SelectedDB is
            // used as it stands.
            DataBaseName = (DataBaseName=="")?(RunTimeData.SelectedDB?? RunTimeData.SysDBName) : DataBaseName;
            SqlConnectionStringBuilder = new SqlConnectionStringBuilder();
            SqlConnectionStringBuilder.DataSource = readServerAdressFromSys();
            SqlConnectionStringBuilder.UserID = Settings.Default.DataBaseUser;
            SqlConnectionStringBuilder.Password = Settings.Default.DataBasePass;
            SqlConnectionStringBuilder.InitialCatalog = DataBaseName;
            connectionString = SqlConnectionStringBuilder.ConnectionString;
            connection = new SqlConnection(connectionString);
         
            // Each pass reads the server address from the file again and shows the dialog. On
            // Cancel or any result other than OK, the constructor clears and saves TadbirPath and
            // returns with the last connection, which did not open, still assigned.
            while (!testConnection())
            {
                SqlConnectionStringBuilder = new SqlConnectionStringBuilder();
                SqlConnectionStringBuilder.DataSource = readServerAdressFromSys();
                FrmDataBaseInfo frmDataBaseInfo = new FrmDataBaseInfo();

                if (frmDataBaseInfo.ShowDialog() != DialogResult.OK)
                {
                    Settings.Default.TadbirPath = "";
                    Settings.Default.Save();
                    return;
                }
                else
                {
                    // Credentials are read from Settings again after the dialog closes with OK, so
                    // any values stored there while it was open are what the next test uses. The
                    // catalog stays the one chosen before the loop.
                    SqlConnectionStringBuilder.UserID = Settings.Default.DataBaseUser;
                    SqlConnectionStringBuilder.Password = Settings.Default.DataBasePass;
                    SqlConnectionStringBuilder.InitialCatalog = DataBaseName;
                    connectionString = SqlConnectionStringBuilder.ConnectionString;
                    connection = new SqlConnection(connectionString);
                }
            }
        }

        /// <summary>
        /// Opens and closes the shared connection once. Any exception, such as a wrong server, a
        /// login failure or a missing catalog, gives false rather than propagating.
        /// </summary>
        private bool testConnection()
        {
            try
            {
                connection.Open();
                connection.Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }



        /// <summary>
        /// Lists the rows of the system database's __WorkSpace__ whose Id appears as a WSId in
        /// __TaxPayerWorkSpace__, with name as the display text and, as value, the file name of
        /// MdbPath without its folder and extension.
        /// </summary>
        public DataTable getDBList()
        { 

            // value cuts between the last backslash and the last dot. For MdbPath C:\a\Work.mdb
            // the length is 13, the backslash is at 9 in the reversed text and the dot at 4, so
            // the start is 13-9+2=6, the length is 9-4-1=4, and the result is Work. A ] in
            // SysDBName is doubled to keep the bracketed name intact.
            string sql = string.Format( "SELECT name as name ,SUBSTRING(MdbPath,LEN(MdbPath)-CHARINDEX('\\',REVERSE(MdbPath))+2,CHARINDEX('\\',REVERSE(MdbPath))-CHARINDEX('.',REVERSE(MdbPath))-1) as value FROM [{0}].[dbo].[__WorkSpace__] where Id in (select WSId from [{0}].[dbo].[__TaxPayerWorkSpace__])",RunTimeData.SysDBName?.Replace("]", "]]"));
            DataTable dt = new DataTable();
            try
            {                
                var da = new SqlDataAdapter(sql, connectionString);
                da.Fill(dt);
            }
            catch (Exception ex)
            {              
                // A failure shows the message, blanks the stored database user and password, saves
                // them, and returns the table empty. getRecords and GetFPIdS react to failure the
                // same way.
                MessageBox.Show(ex.Message);
                Settings.Default.DataBaseUser = Settings.Default.DataBasePass = "";
                Settings.Default.Save();
            }
            return dt;
        }

        /// <summary>
        /// Reads TaxMemory from the __CompanyInfo__ row with Id 1, with every space removed. NULL,
        /// a missing row or any error gives "".
        /// </summary>
        public string getMemoryId()
        {
            string output = "";
            try
            {
                var command = new SqlCommand("SELECT REPLACE(TaxMemory,' ','') FROM __CompanyInfo__ WHERE Id=1", connection);
                connection.Open();
                var result = command.ExecuteScalar();
                output = (result != DBNull.Value && result != null) ? (string)result : "";
                connection.Close();
                return output;
            }
            catch (Exception ex)
            {
                connection.Close();
                return output;
            }

        }

        /// <summary>
        /// Reads Name from the __CompanyInfo__ row with Id 1. NULL, a missing row or any error
        /// gives "".
        /// </summary>
        public string getCompanyName()
        {
            string output = "";
            try
            {
                var command = new SqlCommand("SELECT Name FROM __CompanyInfo__ WHERE Id=1", connection);
                connection.Open();
                var result = command.ExecuteScalar();
                output = (result != DBNull.Value && result != null) ? (string)result : "";
                connection.Close();
                return output;
            }
            catch (Exception ex)
            {
                connection.Close();
                return output;
            }

        }

        /// <summary>
        /// Appends one __TaxPayersRepOps__ row and returns true when the insert reports an affected
        /// row. Any exception, including a taxid too short for the inno slice, is shown in a
        /// message box and gives false.
        /// </summary>
        public bool InsertTaxPayersRepOps(int spid, string taxid, string status, string SDesc, long CreatDate, string UId, string RefNum, int FPId, int Ins, string IrTaxId = "")
        {
            // A connection of its own to RunTimeData.SelectedDB, separate from the instance's
            // catalog. The server is read from the configuration file again on every call.
            SqlConnectionStringBuilder conStr = new SqlConnectionStringBuilder();
            conStr.DataSource = readServerAdressFromSys();
            conStr.UserID = Settings.Default.DataBaseUser;
            conStr.Password = Settings.Default.DataBasePass;
            conStr.InitialCatalog = RunTimeData.SelectedDB;
            string connStr = conStr.ConnectionString;
            var conn = new SqlConnection(connStr);
       
            // CreatDate is taken as seconds after this 1970 base. For example, 86400 stores the
            // base plus one day, and 0 stores the base itself.
            DateTime epoch = new DateTime(1970, 01, 01, 0, 0, 0, 0);
            
            try
            {
                // The new id is the current MAX(id) plus one, and 1 when the table is empty, since
                // MAX gives NULL there. Both statements run on the same open connection, one after
                // the other.
                var command = new SqlCommand("SELECT MAX(id) FROM __TaxPayersRepOps__", conn);
                if(IrTaxId == null)
                {
                    IrTaxId = "";
                }
                conn.Open();
                var result = command.ExecuteScalar();
                int newId = ((result == DBNull.Value || result == null)? 0 : Convert.ToInt32(result)) + 1;

                // A case-sensitive match: any ServerUrl containing the lowercase text sandbox
                // marks the row with 1, and everything else, including SANDBOX, with 0.
                int isSandbox = RunTimeData.ServerUrl.Contains("sandbox") == true ? 1 : 0;
                command = new SqlCommand();
                // The insert names no columns, so the table's column order must match these
                // thirteen values exactly, from id through inno.
                command.CommandText = "insert into __TaxPayersRepOps__ values (@id,@SPId,@TaxId,@Status,@SDesc,@CreatDate,@UId,@RefNum,@FPId,@IrTaxId,@IsSandbox,@Ins,@inno)";
                command.Parameters.AddWithValue("id", newId);
                command.Parameters.AddWithValue("SPId", spid);
                command.Parameters.AddWithValue("TaxId", taxid);
                command.Parameters.AddWithValue("Status", status);
                command.Parameters.AddWithValue("SDesc", SDesc);
                command.Parameters.AddWithValue("CreatDate", epoch.AddSeconds(CreatDate));
                command.Parameters.AddWithValue("UId", UId);
                command.Parameters.AddWithValue("RefNum", RefNum);
                command.Parameters.AddWithValue("FPId", FPId);
                command.Parameters.AddWithValue("IrTaxId", IrTaxId);
                command.Parameters.AddWithValue("IsSandbox", isSandbox);
                command.Parameters.AddWithValue("Ins", Ins);
                // inno is the ten characters from zero-based index 11 of the tax ID, read as
                // hexadecimal; "00000000FF" there gives 255. An empty tax ID stores NULL, and a
                // tax ID shorter than 22 characters throws and ends in the catch below.
                command.Parameters.AddWithValue("inno", taxid == "" ? DBNull.Value : Convert.ToInt64(taxid.Substring(11, 10), 16));
                command.Connection = conn;
                int returnValue = command.ExecuteNonQuery();
                conn.Close();
                if (returnValue > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                conn.Close();
                return false;
            }
        }

        /// <summary>
        /// Sets Status on every row carrying the given UId, whatever its sandbox flag or TaxId
        /// prefix. It returns true when at least one row changed, and false on none or on an error.
        /// </summary>
        public bool UpdateTaxPayersRepOps(string status, string UId)
        {
            try
            {
                connection.Open();
                SqlCommand command = new SqlCommand();
                command.CommandText = "update __TaxPayersRepOps__ set Status = @status where UId = @UId ";
                command.Parameters.AddWithValue("Status", status);
                command.Parameters.AddWithValue("UId", UId);
                command.Connection = connection;
                int returnValue = command.ExecuteNonQuery();
                connection.Close();
                if (returnValue > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                connection.Close();
                return false;
            }
        }

        /// <summary>
        /// Overwrites Status, UId and RefNum on every row with this TaxId under the current sandbox
        /// flag. It returns true when at least one row changed; errors show a message and give
        /// false.
        /// </summary>
        public bool UpdateTaxPayersRepOpsByTaxID(string TaxId, string status, string UId, string RefNum)
        {
            try
            {
                connection.Open();
                int isSandbox = RunTimeData.ServerUrl.Contains("sandbox") == true ? 1 : 0;
                SqlCommand command = new SqlCommand();
                command.CommandText = "update __TaxPayersRepOps__ set Status = @Status, UId = @UId, RefNum=@RefNum where TaxId = @TaxId AND IsSandbox = @IsSandbox ";
                command.Parameters.AddWithValue("Status", status);
                command.Parameters.AddWithValue("UId", UId);
                command.Parameters.AddWithValue("RefNum", RefNum);
                command.Parameters.AddWithValue("TaxId", TaxId);
                command.Parameters.AddWithValue("IsSandbox", isSandbox);
                command.Connection = connection;
                int returnValue = command.ExecuteNonQuery();
                connection.Close();
                if (returnValue > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                connection.Close();
                return false;
            }
        }

        /// <summary>
        /// Returns the server= value from the configuration file. The file is lowercased before
        /// parsing, so the address comes back in lowercase.
        /// </summary>
        private string readServerAdressFromSys()
        {
            string path = Settings.Default.TadbirPath +"\\system\\__Sys__.cfg";
            string address = "";

            string str = File.ReadAllText(path);
            // The whole file is lowercased with CRLF pairs removed. Everything before the first
            // server= is dropped, and the rest is split on ; into key=value pairs at each piece's
            // first =.
            str = str.ToLower().Replace("\r\n", "");
            int i = str.IndexOf("server=");
            int length = str.Length - str.IndexOf("server=");
            str = str.Substring(i, length);
            // Worked example: provider=x;Server=H\S;db=y; becomes server=h\s;db=y;, which gives
            // server→h\s, db→y and ""→"" for the empty last piece. If server= is missing,
            // Substring(-1) throws. A non-empty piece without =, a repeated key or two empty
            // pieces also throw, and none of these is inside the try.
            Dictionary<string, string> dict = str.Split(';').Select(l => new { Line = l, Pos = l.IndexOf("=") }).ToDictionary(p => p.Line.Length > 0 ? p.Line.Substring(0, p.Pos).ToLower() : "", p => p.Line.Length > 0 ? p.Line.Substring(p.Pos + 1) : "");
            try
            {
                address = dict["server"].Replace(";", "");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return address;
        }

        /// <summary>
        /// Sets RunTimeData.SysDBName from the sysdbname key, parsed the way
        /// readServerAdressFromSys parses server. Only keys after server= in the file are seen, the
        /// value is lowercase, and a missing key falls back to __Sys__.
        /// </summary>
        private void setSysDBName()
        {
            string path = Settings.Default.TadbirPath + "\\system\\__Sys__.cfg";
            string str = File.ReadAllText(path);
            str = str.ToLower().Replace("\r\n", "");
            int i = str.IndexOf("server=");
            int length = str.Length - str.IndexOf("server=");
            str = str.Substring(i, length);
            Dictionary<string, string> dict = str.Split(';').Select(l => new { Line = l, Pos = l.IndexOf("=") }).ToDictionary(p => p.Line.Length > 0 ? p.Line.Substring(0, p.Pos).ToLower() : "", p => p.Line.Length > 0 ? p.Line.Substring(p.Pos + 1).Replace(";", "") : "");
            try
            {
                RunTimeData.SysDBName = dict["sysdbname"];
            }
            catch (Exception)
            {
                RunTimeData.SysDBName = "__Sys__";
            }
        }

        /// <summary>
        /// Returns up to the first 400 characters of the merchandise Name for this FPId and id,
        /// passed through CodepageConvertor.fromTadbir. No row or a NULL name gives "". Errors are
        /// not caught.
        /// </summary>
        public string GetMerchandiseDescription(int fpid,int merchId)
        {            
            var command = new SqlCommand(string.Format("select LEFT(Name, 400)from __Merchandise__ where FPId = {0} and id = {1}", fpid, merchId), connection);
            connection.Open();
            var result = command.ExecuteScalar();
            connection.Close();
            CodepageConvertor convertor = new CodepageConvertor();
            if (result == DBNull.Value || result == null)
            {
                return "";
            }
            else
            {
                return convertor.fromTadbir((string)result);
            }
        }

        /// <summary>
        /// True when the server collation name contains arabic: CHARINDEX gives a 1-based position,
        /// or 0 when the text is absent. The collation is converted to varchar with no length,
        /// which SQL Server limits to 30 characters.
        /// </summary>
        public bool isArabic()
        {
            var command = new SqlCommand("select CHARINDEX('arabic', CONVERT(varchar, SERVERPROPERTY('collation')))", connection);
            connection.Open();
            var result = command.ExecuteScalar();
            connection.Close();
            return Convert.ToInt32(result) >= 1;
        }

        /// <summary>
        /// Finds the newest row, the one with the highest id, for spid, fpid and ins under the
        /// current sandbox flag and MemoryId prefix, ignoring FAILED rows. The inner MAX(id)
        /// selects it and the outer clause repeats the same filters.
        /// </summary>
        public string[] GetRequestOps(int spid ,int fpid, int ins )
        {
            int isSandbox = RunTimeData.ServerUrl.Contains("sandbox") == true ? 1 : 0;
            string sql = string.Format("SELECT * FROM __TaxPayersRepOps__ WHERE id=(select MAX(id) from __TaxPayersRepOps__ where spid={0} AND fpid={1} AND Ins = {2} AND Status != 'FAILED' AND TaxId like @MemoryId + '%'  AND IsSandbox = {3}) AND spid={0} AND fpid={1} AND Ins = {2} AND Status != 'FAILED' AND TaxId like @MemoryId + '%' AND IsSandbox = {3}", spid, fpid, ins, isSandbox);
            // Only the first 12 columns are copied as strings, so the inno column at position 13
            // is not returned. When no row matches or the query fails, element 0 is "-1" and
            // elements 1–11 stay null.
            string[] row = new string[12];
            row[0] = "-1";
            DataTable dt = new DataTable();
            try
            {
                var da = new SqlDataAdapter(sql, connectionString);
                // A null MemoryId becomes "", and LIKE '%' then matches every non-null TaxId. The
                // other methods filtering on MemoryId behave the same way.
                da.SelectCommand.Parameters.AddWithValue("MemoryId", RunTimeData.MemoryId ?? "");
                da.Fill(dt);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            if (dt.Rows.Count > 0)
            {
                row[0] = dt.Rows[0][0].ToString();
                row[1] = dt.Rows[0][1].ToString();
                row[2] = dt.Rows[0][2].ToString();
                row[3] = dt.Rows[0][3].ToString();
                row[4] = dt.Rows[0][4].ToString();
                row[5] = dt.Rows[0][5].ToString();
                row[6] = dt.Rows[0][6].ToString();
                row[7] = dt.Rows[0][7].ToString();
                row[8] = dt.Rows[0][8].ToString();
                row[9] = dt.Rows[0][9].ToString();
                row[10] = dt.Rows[0][10].ToString();
                row[11] = dt.Rows[0][11].ToString();
            }
            return row;
        }

        /// <summary>
        /// Collects the Ins values of rows for spid and fpid whose status is SUCCESS, PENDING or
        /// IN_PROGRESS, under the current sandbox flag and MemoryId prefix. There is no ORDER BY,
        /// so the order in which they appear is whatever the server returns.
        /// </summary>
        public int[] GetSentTypes(int spid, int fpid)
        {
            int isSandbox = RunTimeData.ServerUrl.Contains("sandbox") == true ? 1 : 0;
            string sql = string.Format("select Ins from __TaxPayersRepOps__ where spid={0} AND fpid={1} AND Status IN ('SUCCESS','PENDING','IN_PROGRESS') AND TaxId like @MemoryId + '%' AND IsSandbox = {2}", spid, fpid, isSandbox);
            // A fixed array of 10 in which unused slots stay 0. For example, matching Ins values 1
            // and 4 give [1,4,0,0,0,0,0,0,0,0], and any rows past the tenth are dropped by the
            // break.
            int[] row = new int[10];
            DataTable dt = new DataTable();
            try
            {
                var da = new SqlDataAdapter(sql, connectionString);
                da.SelectCommand.Parameters.AddWithValue("MemoryId", RunTimeData.MemoryId ?? "");
                da.Fill(dt);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            if (dt.Rows.Count > 0)
            {
                int count = 0;
                foreach (DataRow dataRow in dt.Rows)
                {
                    row[count++] = Convert.ToInt32(dataRow[0].ToString());
                    if (count >= 10)
                        break;
                }
            }
            return row;
        }

        /// <summary>
        /// Takes the highest ten characters at 1-based position 12 of TaxId, the same slice stored
        /// as inno, compared as text, then parses it as hexadecimal.
        /// </summary>
        public long GetLastInno()
        {
            int isSandbox = RunTimeData.ServerUrl.Contains("sandbox") == true ? 1 : 0;
            var command = new SqlCommand(string.Format("select max(SUBSTRING(TaxId,12,10)) as inno from __TaxPayersRepOps__ where TaxId like @MemoryId + '%' AND IsSandbox = {0}", isSandbox), connection);
            command.Parameters.AddWithValue("MemoryId", RunTimeData.MemoryId ?? "");
            connection.Open();
            
                var result = command.ExecuteScalar();
            connection.Close();
            // No matching row gives NULL, which is parsed as "0" and returns 0. A result of
            // 000000001A gives 26. A slice that is not hexadecimal throws a FormatException out of
            // the method.
            return Convert.ToInt64((result != DBNull.Value && result != null) ? (string)result : "0", 16);
        }

        /// <summary>
        /// Returns the __SPFactor__ rows in fiscal period fpid that come before invoice spid, are
        /// no older than durationValidatetion days, and have no SUCCESS record for the current
        /// memory and sandbox flag. Errors are not caught.
        /// </summary>
        public DataTable PreviousInvoicehasNotBeenSent(int spid, int durationValidatetion, int fpid)
        {
            int isSandbox = RunTimeData.ServerUrl.Contains("sandbox") == true ? 1 : 0;
            DataTable dt = new DataTable();            
            // Other filters: Id is not 0; FactorType is not 0, 2 or 4; type 3 only when Expense is
            // NULL; at least one __SPArticle__ row; TEnable is not -1. Date and time become
            // yyyy-mm-dd hh:mm:ss.nnn text, so these comparisons sort as strings. This query
            // matches the memory ID against exactly the first six TaxId characters instead of a
            // LIKE prefix.
            string sql = @"select *
                        FROM __SPFactor__  SPF where Id != 0
                        AND FactorType NOT IN (0,2,4) 
                        AND (spf.FactorType = 3 and spf.Expense is NULL or spf.FactorType <> 3)
                        AND SPF.FPId = {0}
                        AND (select count(*) from __SPArticle__ spa where spf.id=spa.SPId and spf.FPId=spa.FPId)>0
                        AND CONVERT(VARCHAR(12),CONVERT(date,SPF.SPDate))+' '+CONVERT(VARCHAR(12),CONVERT(time,SPF.ETime)) < 
                        (select CONVERT(VARCHAR(12),CONVERT(date,SPDate))+' '+CONVERT(VARCHAR(12),CONVERT(time,ETime)) from __SPFactor__ where id ={1} and FPId= {0}) 
                        AND CONVERT(VARCHAR(12),CONVERT(date,SPF.SPDate))+' '+CONVERT(VARCHAR(12),CONVERT(time,SPF.ETime)) > = '{2}'
                        AND SPF.TEnable <> -1 
                        AND not exists (select TPO.SPId from __TaxPayersRepOps__ TPO where TPO.FPId=SPF.FPId AND Status = 'SUCCESS' AND SUBSTRING(TPO.TaxId,1,6)=@MemoryId AND TPO.SPId=SPF.Id AND IsSandbox = {3}) ";
            // The cutoff is now minus durationValidatetion days, formatted with en-US so it stays
            // a Gregorian yyyy-MM-dd string whatever the current culture is. For example, 7 keeps
            // invoices dated within the last week.
            sql = string.Format(sql, fpid, spid, DateTime.Now.AddDays(-durationValidatetion).ToString("yyyy-MM-dd HH:mm:ss.fff", new CultureInfo("en-US")) , isSandbox);
            SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sql,connectionString);
            // Raised to 100 seconds for this query alone; the other commands keep the default
            // timeout.
            sqlDataAdapter.SelectCommand.CommandTimeout = 100;
            sqlDataAdapter.SelectCommand.Parameters.AddWithValue("MemoryId", RunTimeData.MemoryId ?? "");
            sqlDataAdapter.Fill(dt);            
            return dt;
        }

        /// <summary>
        /// Returns the newest SUCCESS record for the current memory and sandbox flag as one flat
        /// list: every __TaxPayersRepOps__ column, then FactorNo, a label for Ins and a date
        /// string. It returns an empty list when nothing matches.
        /// </summary>
        public List<string> GetLastInvoice()
        {
            List<string> result = new List<string>();
            // The date depends on Ins: for 1 and 4 it is the invoice's own date and time; for 2,
            // the first __SPFactorOp__ OpDate and OpTime; for 3, the CreateDate from
            // __FactorVerifyApprove__. Styles 23 and 24 give yyyy-mm-dd and hh:mi:ss. Any other
            // Ins gives an empty label and a NULL date, which is returned as "".
            var command = new SqlCommand(string.Format(@"select TOP 1 TPO.*,SPF.FactorNo, 
                                            case Ins
	                                            when 1 then 'فروش'
	                                            when 2 then 'اصلاحی'
	                                            when 3 then 'ابطالی'
	                                            when 4 then 'برگشت از فروش'
	                                            else ''
                                            end as ins,
                                            case ins
	                                            when 1 then convert(varchar,spdate,23) +' '+ convert(varchar,ETime,24)
	                                            when 2 then (select top 1 convert(varchar,OpDate,23) +' '+ convert(varchar,OpTime,24) from __SPFactorOp__ SPOP where SPOP.SPId = TPO.SPId and SPOP.FPId = TPO.FPId)
	                                            when 3 then (select convert(varchar, CreateDate,23)+' '+convert(varchar, CreateDate,24) from __FactorVerifyApprove__ FV where FV.SPId = TPO.SPId and FV.FPId = TPO.FPId) 
	                                            when 4 then convert(varchar,spdate,23) +' '+ convert(varchar,ETime,24)
                                            end as spdate
                                            from __TaxPayersRepOps__ TPO LEFT JOIN __SPFactor__ SPF on TPO.SPId=SPF.Id and TPO.FPId=SPF.FPId WHERE Status = 'SUCCESS' AND TaxId like @MemoryId + '%' AND IsSandbox = {0}  ORDER BY TPO.Id DESC", RunTimeData.ServerUrl.Contains("sandbox") == true ? 1 : 0), connection);
            command.Parameters.AddWithValue("MemoryId", RunTimeData.MemoryId ?? "");
            connection.Open();
            var reader = command.ExecuteReader();
            while (reader.Read())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    result.Add(reader.GetValue(i).ToString());
                }
            }
            connection.Close();
            return result;
        }

        /// <summary>
        /// True when at least one SUCCESS or PENDING row exists for spid and fpid under the current
        /// sandbox flag and MemoryId prefix.
        /// </summary>
        public bool IsSentSuccessfullyOrPending(int spid, int fpid)
        {
            var command = new SqlCommand(string.Format("SELECT COUNT(*) FROM __TaxPayersRepOps__ WHERE SPId={0} AND FPId={1} AND Status IN ('SUCCESS','PENDING') AND TaxId like @MemoryId + '%' AND IsSandbox = {2}", spid, fpid, RunTimeData.ServerUrl.Contains("sandbox") == true ? 1 : 0), connection);
            command.Parameters.AddWithValue("MemoryId", RunTimeData.MemoryId ?? "");
            connection.Open();
            var result = command.ExecuteScalar();
            connection.Close();
            return Convert.ToInt32(result) >= 1;
        }

        /// <summary>
        /// Like UpdateTaxPayersRepOpsByTaxID, but it also appends " - " and des to SDesc rather
        /// than replacing it.
        /// </summary>
        public bool UpdateTaxPayersRepOpsByTaxId(string TaxId, string status, string UId, string ReferenceNumber, string des)
        {
            try
            {
                connection.Open();
                SqlCommand command = new SqlCommand();
                // Under SQL Server's default null-concatenation setting, a NULL SDesc stays NULL
                // after the append.
                command.CommandText = "update __TaxPayersRepOps__ set Status = @status , UId = @UId , RefNum = @RefNum , SDesc = SDesc + ' - ' + @SDesc WHERE TaxId = @TaxId AND IsSandbox = @IsSandbox";
                command.Parameters.AddWithValue("Status", status);
                command.Parameters.AddWithValue("UId", UId);
                command.Parameters.AddWithValue("TaxId", TaxId);
                command.Parameters.AddWithValue("SDesc", des);
                command.Parameters.AddWithValue("RefNum", ReferenceNumber);
                command.Parameters.AddWithValue("IsSandbox", RunTimeData.ServerUrl.Contains("sandbox") == true ? 1 : 0);
                command.Connection = connection;
                int returnValue = command.ExecuteNonQuery();
                connection.Close();
                if (returnValue > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                connection.Close();
                return false;
            }
        }

        /// <summary>
        /// Returns the TaxId of every SUCCESS or PENDING row for spid, fpid and ins under the
        /// current sandbox flag and MemoryId prefix. It returns an empty array when none match.
        /// Errors are not caught.
        /// </summary>
        public string[] GetRepeated(int spid, int fpid, int ins )
        {
            int isSandbox = RunTimeData.ServerUrl.Contains("sandbox") == true ? 1 : 0;
            string sql = $"select TaxId from __TaxPayersRepOps__ where Status IN ('SUCCESS','PENDING') AND spid={spid} and fpid={fpid} and ins={ins} and TaxId like @MemoryId + '%' AND IsSandbox = {isSandbox}";
            DataTable dt = new DataTable();
            SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sql, connectionString);
            sqlDataAdapter.SelectCommand.Parameters.AddWithValue("MemoryId", RunTimeData.MemoryId ?? "");
            sqlDataAdapter.Fill(dt);
            string[] row = new string[dt.Rows.Count];
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                row[i] = dt.Rows[i]["TaxId"].ToString();
            }
            return row;
        }

        /// <summary>
        /// Despite the name, this overload matches on spid, fpid, ins and the sandbox flag, not on
        /// a tax ID. It moves the matching rows to newFPID and appends des to their SDesc.
        /// </summary>
        public bool UpdateTaxPayersRepOpsByTaxId(int spid, int fpid, int ins, int newFPID, string des)
        {
            try
            {
                connection.Open();
                SqlCommand command = new SqlCommand();
                command.CommandText = "update __TaxPayersRepOps__ set fpid = @newFPID , SDesc = SDesc + ' - ' + @SDesc WHERE spid = @spid AND fpid = @fpid AND ins = @ins AND IsSandbox = @IsSandbox";
                command.Parameters.AddWithValue("newFPID", newFPID);
                command.Parameters.AddWithValue("SDesc", des);
                command.Parameters.AddWithValue("spid", spid);
                command.Parameters.AddWithValue("fpid", fpid);
                command.Parameters.AddWithValue("ins", ins);
                command.Parameters.AddWithValue("IsSandbox", RunTimeData.ServerUrl.Contains("sandbox") == true ? 1 : 0);
                command.Connection = connection;
                int returnValue = command.ExecuteNonQuery();
                connection.Close();
                if (returnValue > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                connection.Close();
                return false;
            }
        }

        /// <summary>
        /// Changes ins on the SUCCESS rows with this taxId under the current sandbox flag, and
        /// returns true when at least one row changed.
        /// </summary>
        public bool UpdateInsByTaxId(string taxId, int ins)
        {
            try
            {
                connection.Open();
                SqlCommand command = new SqlCommand();
                // SET expressions read the values from before the update, so CONVERT(VARCHAR, Ins)
                // appends the old Ins. For example, changing 1 to 2 adds text ending in 1.
                command.CommandText = "update __TaxPayersRepOps__ set ins = @ins, SDesc = SDesc + ' - main Ins in tax.gov.ir: ' + CONVERT(VARCHAR, Ins) WHERE taxId = @taxId AND status = 'SUCCESS' AND IsSandbox = @IsSandbox";
                command.Parameters.AddWithValue("taxId", taxId);
                command.Parameters.AddWithValue("ins", ins);
                command.Parameters.AddWithValue("IsSandbox", RunTimeData.ServerUrl.Contains("sandbox") == true ? 1 : 0);
                command.Connection = connection;
                int returnValue = command.ExecuteNonQuery();
                connection.Close();
                if (returnValue > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                connection.Close();
                return false;
            }
        }
        
        /// <summary>
        /// Export rows of __TaxPayersRepOps__ whose CreatDate lies between the two strings,
        /// inclusive, each joined to its invoice when one exists and ordered by CreatDate then
        /// FactorNo. The column headers and labels are Persian text.
        /// </summary>
        public DataTable getExportData(string sratDate, string endDate)
        {
            DataTable dt = new DataTable();
            // The two SUBSTRING columns split TaxId into characters 1–6, the prefix compared with
            // MemoryId elsewhere, and characters 12–21, the slice stored as inno. A FactorType
            // other than 1, 3 or 5 gives NULL in the type column.
            string sql = @"select FactorNo AS 'شماره فاکتور',
                CASE FactorType 
                    WHEN 1 THEN 'فروش'
                    WHEN 3 THEN 'برگشت از قروش'
                    WHEN 5 THEN 'خدمات'
                END AS 'نوع فاکتور',
                SPDate AS 'تاریخ فاکتور',
                CreatDate AS 'تاریخ ارسال فاکتور',
                TaxId AS 'شماره منحصر به فرد مالیاتی',
                SUBSTRING(TaxId,1,6)  as 'شناسه حافظه مالیاتی' ,
                SUBSTRING(TaxId,12,10) as 'سریال داخلی صورت حساب' ,
                CASE TPRO.Status 
                    WHEN 'SUCCESS' THEN 'موفق'
                    WHEN 'PENDING' THEN 'صف'
                    WHEN 'FAILED' THEN 'خطا'
                    WHEN 'CANCEL' THEN 'ابطال دستی'
                    ELSE TPRO.Status 
                END AS 'وضعیت',
                IrTaxId as 'شماره صورت حساب مرجع',
                TPRO.SDesc AS 'شرح ارسال',
                CASE TPRO.IsSandbox 
                    WHEN 1 THEN 'سرورآزمایشی'
                    WHEN 0 THEN 'سرور اصلی'
                    else ''
                END AS 'سرور اصلی / آزمایشی',
                UId AS 'شناسه یکتای درخواست',
                RefNum AS 'شماره مرجع'from __TaxPayersRepOps__ TPRO LEFT JOIN __SPFactor__ SP ON TPRO.SPId = SP.Id AND TPRO.FPId = SP.FPId where TPRO.CreatDate between @startDate AND @endDate order by CreatDate , FactorNo";
            // The query text is also placed on the Windows clipboard before it runs, replacing
            // whatever the user had copied.
            Clipboard.SetText(sql);
            try
            {                
                SqlDataAdapter da = new SqlDataAdapter(sql, connectionString);
                // The dates are sent as strings and converted by SQL Server, so they must be in a
                // format the server accepts. A null date becomes "".
                da.SelectCommand.Parameters.AddWithValue("startDate", sratDate ?? "");
                da.SelectCommand.Parameters.AddWithValue("endDate", endDate ?? "");
                da.Fill(dt);
                connection.Close();
                
                return dt;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                connection.Close();
                return dt;
            }
        }

        /// <summary>
        /// Reads the fiscal period with the highest Id and returns its fourth and fifth columns, at
        /// zero-based positions 3 and 4, as yyyy/MM/dd strings formatted with the fa-IR culture.
        /// </summary>
        public string[] getFiscalPeriodStartEndDate()
        {
            string[] result = new string[2];
            try
            {
                connection.Open();
                var command = new SqlCommand();
                command.CommandText = "SELECT * FROM __FiscalPeriod__ WHERE Id = (SELECT MAX(id) FROM __FiscalPeriod__)";
                command.Connection = connection;
                var reader = command.ExecuteReader();
                // With no row, Read returns false and GetValue throws; the catch then returns both
                // entries as null. A NULL date throws in the same way, possibly after the first
                // entry has been set.
                reader.Read();
                result[0] = ((DateTime)reader.GetValue(3)).ToString("yyyy/MM/dd", new CultureInfo("fa-IR"));
                result[1] = ((DateTime)reader.GetValue(4)).ToString("yyyy/MM/dd", new CultureInfo("fa-IR"));
                reader.Close();
                connection.Close();
                return result;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                connection.Close();
                return result;
            }
        }

        /// <summary>
        /// Counts the SUCCESS and PENDING rows for spid and fpid under the MemoryId prefix. Unlike
        /// IsSentSuccessfullyOrPending, it counts rows from both the sandbox and the other server.
        /// </summary>
        public int TaxPayersRepOpsRowCount(int spid, int fpid)
        {
            var command = new SqlCommand(string.Format("SELECT COUNT(*) FROM __TaxPayersRepOps__ WHERE SPId={0} AND FPId={1} AND Status IN ('SUCCESS','PENDING') AND TaxId like @MemoryId + '%'", spid, fpid), connection);
            command.Parameters.AddWithValue("MemoryId", RunTimeData.MemoryId ?? "");
            connection.Open();
            var result = command.ExecuteScalar();
            connection.Close();
            return Convert.ToInt32(result);
        }

        /// <summary>
        /// Brings the database schema up to what the other methods use. It returns true only when
        /// none of the steps that count into report failed. A failure in TadbirVersion, ExistObject
        /// or either ALTER FUNCTION is not caught and leaves the method with an exception.
        /// </summary>
        public bool SetUpDB()
        {
            int report = 0;
            // Read first because it decides whether the FAILED-row cleanup below runs.
            double ver = this.TadbirVersion();
            // Only an existing function is replaced; when __TaxPayersFactorArticleFunc__ is
            // absent, nothing is created.
            if (this.ExistObject("__TaxPayersFactorArticleFunc__"))
            {
                // The first branch inserts spa.* by position, so __SPArticle__ must have the same
                // 36 columns, in the same order, as the declared table before NoChange. The second
                // branch gives each article the SPId and FPId of the newest linked record that is
                // not cancelled. Where links exist, it lowers Amount and Remainder by the linked
                // sums, and it drops rows left with a null SPId.
                string f = @"ALTER FUNCTION [dbo].[__TaxPayersFactorArticleFunc__]() 
RETURNS @tbl TABLE( 
[Id][int] NOT NULL, 
[SPId] [int] NOT NULL, 
[MerchandiseId] [int] NOT NULL, 
[Amount] [float] NOT NULL, 
[StockRoomId] [int] NOT NULL, 
[UnitId] [smallint] NOT NULL, 
[UnitPrice] [float] NOT NULL, 
[SPADesc] [varchar](1024) NULL, 
[SPARes1] [smallint] NULL, 
[SPARes2] [smallint] NULL, 
[CommissionType] [int] NULL, 
[CommissionVal] [float] NULL, 
[CurrencyVal] [float] NULL, 
[CurrencyId] [smallint] NULL, 
[LRes] [int] NULL, 
[DRes] [float] NULL, 
[TRes] [varchar](32) NULL, 
[Remainder] [float] NOT NULL, 
[FPId] [smallint] NOT NULL, 
[Amount1] [float] NULL, 
[Amount2] [float] NULL, 
[SerialNo1] [varchar](64) NULL, 
[SerialNo2] [varchar](64) NULL, 
[RowAccId] [varchar](64) NULL, 
[RowFAccId] [int] NULL, 
[RowCCId] [int] NULL, 
[RowPrjId] [int] NULL, 
[HasGuaranty] [smallint] NULL, 
[CabinetId] [int] NULL, 
[StockAccId] [varchar](64) NULL, 
[StockFAccId] [int] NULL, 
[StockCCId] [int] NULL, 
[StockPrjId] [int] NULL, 
[NetPrice] [float] NULL, 
[T1] [float] NULL, 
[T2] [float] NULL, 
[NoChange] [int] not null 
) 			AS 
BEGIN 
INSERT @tbl 
select spa.*,1 as NoChange from __SPArticle__ spa left join __SPFactor__ spf on (spf.Id=spa.SPId and spf.FPId=spa.FPId) where spf.FactorType!=3 
union all 
SELECT * ,1 as NoChange  FROM( 
 SELECT * FROM 
( 
--قسمت اول آرتیکلهایی که در برگشت از فروش باطل نشده کلا ظاهر نشده‌اند 
SELECT Id 
, (SELECT TOP 1 l.RetId FROM __SPRetArticleLink__ l INNER JOIN __SPFactor__ r ON l.spid = a.spid and  l.SPId = r.Id AND l.FPId = r.FPId AND r.Cancelled<> 1 order by l.RetId desc) SPId 
, MerchandiseId, Amount, StockRoomId, UnitId, UnitPrice, SPADesc, SPARes1, SPARes2, CommissionType, 
CommissionVal, CurrencyVal, CurrencyId, LRes, DRes, TRes, Remainder, (SELECT TOP 1 l.RetFPId FROM __SPRetArticleLink__ l INNER JOIN __SPFactor__ r ON l.spid = a.spid and  l.SPId = r.Id AND l.FPId = r.FPId AND r.Cancelled<> 1 order by l.RetId desc) as FPId, Amount1, Amount2, SerialNo1, SerialNo2, 
RowAccId, RowFAccId, RowCCId, RowPrjId, HasGuaranty, CabinetId, StockAccId, StockFAccId, StockCCId, StockPrjId, 
NetPrice, T1, T2 
FROM __SPArticle__ a 
WHERE 
NOT EXISTS 
( 
SELECT * FROM __SPRetArticleLink__ l INNER JOIN __SPFactor__ r 
ON l.RetId = r.Id AND l.RetFPId = r.FPId AND r.Cancelled<> 1 
WHERE l.SPId = a.SPId AND l.SPAId = a.Id AND l.FPId = a.FPId 
) 
UNION ALL 
-- قسمت دوم آرتیکل‌هایی که در برگشت از فروش باطل نشده ظاهر شده و مقدارشان کم شده 
SELECT Id, (SELECT TOP 1 l.RetId FROM __SPRetArticleLink__ l INNER JOIN __SPFactor__ r ON l.spid = a.spid and l.SPId = r.Id AND l.FPId = r.FPId AND r.Cancelled<> 1 order by l.RetId desc) SPId, MerchandiseId,  
a.Amount -  
COALESCE( 
( 
SELECT SUM(a2.Amount) FROM __SPArticle__ a2 
INNER JOIN __SPFactor__ r ON a2.SPId = r.Id AND a2.FPId = r.FPId AND r.Cancelled<> 1 
INNER JOIN __SPRetArticleLink__ l ON 
l.RetAId = a2.Id AND l.RetId = a2.SPId AND l.RetFPId = a2.FPId AND 
l.SPId = a.SPId AND l.SPAId = a.Id AND l.FPId = a.FPId 
), 0)  
AS Amount, 
StockRoomId, UnitId, UnitPrice, SPADesc, SPARes1, SPARes2, CommissionType, 
CommissionVal, CurrencyVal, CurrencyId, LRes, DRes, TRes, a.Remainder - 
COALESCE( 
( 
SELECT SUM(a2.Remainder) FROM __SPArticle__ a2 
INNER JOIN __SPFactor__ r ON a2.SPId = r.Id AND a2.FPId = r.FPId AND r.Cancelled<> 1 
INNER JOIN __SPRetArticleLink__ l ON 
l.RetAId = a2.Id AND l.RetId = a2.SPId AND l.RetFPId = a2.FPId AND 
l.SPId = a.SPId AND l.SPAId = a.Id AND l.FPId = a.FPId 
), 0) , (SELECT TOP 1 l.RetFPId FROM __SPRetArticleLink__ l INNER JOIN __SPFactor__ r ON l.spid = a.spid and l.SPId = r.Id AND l.FPId = r.FPId AND r.Cancelled<> 1 order by l.RetId desc) as FPId, Amount1, Amount2, SerialNo1, SerialNo2, 
RowAccId, RowFAccId, RowCCId, RowPrjId, HasGuaranty, CabinetId, StockAccId, StockFAccId, StockCCId, StockPrjId, 
NetPrice, T1, T2 
FROM __SPArticle__ a 
WHERE 
EXISTS 
( 
SELECT * FROM __SPRetArticleLink__ l  
INNER JOIN __SPFactor__ r  
ON l.RetId = r.Id AND l.RetFPId = r.FPId AND r.Cancelled<> 1  
WHERE l.SPId = a.SPId AND l.SPAId = a.Id AND l.FPId = a.FPId  
) 
) aa 
WHERE 
aa.SPId is not null 
)as RetArticles 
RETURN 
END";
                this.RunQuery(f);
            }

            // Versions 11.4 and above get a one-time removal of FAILED rows created on or before a
            // fixed cutoff. A failure is counted instead of thrown.
            if (ver >= 11.4)
            {
                try
                {
                    string queryData = @"delete from __TaxPayersRepOps__ where Status = 'FAILED' and CreatDate <= '2024-01-29 00:00:00.000'";
                    this.RunQuery(queryData);
                }
                catch (Exception)
                {
                    report++;
                }
            }
            if (this.ExistObject("SPPCFLOOR"))
            {
                // Keeps the part before the decimal point of a 12-decimal FORMAT. SUBSTRING from 0
                // with length n returns the first n-1 characters. For 12.75 the text is
                // 12.750000000000, the point is at 3 and the result is 12; for -3.5 it is -3; for
                // 0.5 the text starts with the point, leaving '' and giving 0.
                string m = @"ALTER FUNCTION [dbo].[SPPCFLOOR](@number decimal(35,10)) 
RETURNS BIGINT 
AS BEGIN 
DECLARE @result AS BIGINT 
SELECT @result = 
	CASE 
		WHEN CHARINDEX('.',FORMAT(@number,'#.000000000000')) > 0 THEN CAST( SUBSTRING(FORMAT(@number,'#.000000000000'),0,CHARINDEX('.',FORMAT(@number,'#.000000000000'))) AS BIGINT) 
		ELSE @number 
	END 
RETURN @result 
END";
                this.RunQuery(m);
            }

            // AddColumns shows its own message on failure; here the failure is also counted.
            if (!this.ExistColumn("__TaxPayersRepOps__", "inno"))
            {
                if (!this.AddColumns("__TaxPayersRepOps__", "inno bigint NULL"))
                {
                    report++;
                }
            }
            // The index is created only when no index with that name exists on the table, so
            // running SetUpDB again leaves it alone.
            if (!this.ExistIndex("__TaxPayersRepOps__", "PK__taxpayersrepops__FPId_Status_Taxid_SPId"))
            {
                try
                {
                    string sql = "CREATE NONCLUSTERED INDEX [PK__taxpayersrepops__FPId_Status_Taxid_SPId] ON [dbo].[__TaxPayersRepOps__] ([FPId] ASC, [Status] ASC, [TaxId] ASC, [SPId] ASC);";
                    this.RunQuery(sql);
                }
                catch (Exception)
                {
                    report++;
                }
            }

            return report == 0;
        }

        /// <summary>
        /// Looks the table up by name in sys.tables, whatever its schema, then counts its columns
        /// with that name. The SQL returns the text true or false, which Convert.ToBoolean parses.
        /// </summary>
        public bool ExistColumn(string table, string columnName)
        {
            var command = new SqlCommand(@"select
	case (select count(*) from sys.columns where name = @columnName and object_id = (select object_id from sys.tables where name = @table))when 0 then 'false'
        else 'true'
    end", connection);
            command.Parameters.AddWithValue("columnName", columnName ?? "");
            command.Parameters.AddWithValue("table", table ?? "");
            connection.Open();

            var result = command.ExecuteScalar();
            connection.Close();
            return Convert.ToBoolean(result);
        }

        /// <summary>
        /// OBJECT_ID gives NULL for a table not found under dbo, so the count is 0 and the result
        /// false. Any nonzero count converts to true.
        /// </summary>
        public bool ExistIndex(string tableName, string indexName)
        {
            var command = new SqlCommand("SELECT count(*) FROM sys.indexes WHERE object_id = OBJECT_ID('[dbo].[' + @tableName + ']') AND name = @indexName", connection);
            command.Parameters.AddWithValue("tableName", tableName ?? "");
            command.Parameters.AddWithValue("indexName", indexName ?? "");
            connection.Open();
            var result = command.ExecuteScalar();
            connection.Close();
            return Convert.ToBoolean(result);
        }

        /// <summary>
        /// Both strings are placed into the ALTER TABLE text as they stand. Failures show a message
        /// and return false.
        /// </summary>
        public bool AddColumns(string table, string columnSNameAndType) //example :   columnCount Int ,  columnMoney Money
        {
            try
            {
                var command = new SqlCommand(string.Format("ALTER TABLE {0} ADD {1}", table, columnSNameAndType), connection);                
                connection.Open();
                
                 command.ExecuteNonQuery();
                connection.Close();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                connection.Close();
                return false;
            }

        }

        /// <summary>
        /// COUNT over the single OBJECT_ID value gives 1 when the object exists and 0 when
        /// OBJECT_ID is NULL, so the result converts to true or false.
        /// </summary>
        public bool ExistObject(string objectName)
        {
            var command = new SqlCommand("select count(OBJECT_ID(@objectName))", connection);
            command.Parameters.AddWithValue("objectName", objectName ?? "");
            connection.Open();
            
                var result = command.ExecuteScalar();
            connection.Close();
            return Convert.ToBoolean(result);
        }

        /// <summary>
        /// Reads the first Version row and parses it as a double with the current thread culture's
        /// number format. An empty __version__ table gives null, and ToString then throws.
        /// </summary>
        public double TadbirVersion()
        {
            var command = new SqlCommand(string.Format("select top 1 Version from __version__"), connection);
            connection.Open();
            
            var result = command.ExecuteScalar();
            connection.Close();
            return Convert.ToDouble(result.ToString());
        }

        /// <summary>
        /// Runs one statement with no result set on the shared connection. Exceptions from Open or
        /// from the statement reach the caller, and that is how SetUpDB and
        /// deleteTaxPayersRepOpsByTaxID notice failure.
        /// </summary>
        public bool RunQuery(string query)
        {
            bool result = false;
            var command = new SqlCommand(query, connection);
            connection.Open();
            try
            {
                command.ExecuteNonQuery();
            }
            finally
            {
                // A failed statement still closes the connection for the next one.
                connection.Close();
            }
            return result;
        }

        /// <summary>
        /// Lists PENDING and IN_PROGRESS rows, under the current sandbox flag and MemoryId prefix,
        /// whose CreatDate is more than four days before the server's current time. For example, a
        /// row created five days ago is listed and one created three days ago is not. The inner
        /// join drops rows with no matching invoice.
        /// </summary>
        public DataTable GetPendingFactors()
        {
            DataTable dt = new DataTable();
            var da = new SqlDataAdapter(string.Format("SELECT TaxId AS 'شناسه منحصر بفرد مالیاتی',FactorNo AS 'شماره فاکتور', \r\n            CreatDate AS 'تاریخ ارسال',SPId as 'شناسه فاکتور',sp.FPId AS 'دوره مالی',UId\r\n            FROM __TaxPayersRepOps__  ops\r\n            INNER JOIN __SPFactor__ sp ON sp.id=ops.SPId AND sp.FPId=ops.FPId WHERE Status in ('PENDING','IN_PROGRESS') AND  TaxId like @MemoryId + '%' AND ( DATEADD(DAY, 4, CreatDate) < GETDATE())  AND IsSandbox = {0}", RunTimeData.ServerUrl.Contains("sandbox") == true ? 1 : 0), connectionString);
            da.SelectCommand.Parameters.AddWithValue("MemoryId", RunTimeData.MemoryId ?? "");
            da.Fill(dt);
            return dt;            
        }

        /// <summary>
        /// Lists the article rows of invoice SPID in period FPId, each with the name of its
        /// merchandise from the same period. Errors are not caught.
        /// </summary>
        public DataTable GetPendingFactorsDetailsInfo( int SPID, int FPId)
        {
            DataTable dt = new DataTable();
            var da = new SqlDataAdapter(string.Format(@"SELECT (SELECT Name FROM __Merchandise__ M Where Fpid={0} AND Sa.MerchandiseId=M.id) AS'نام کالا',Sa.Amount  AS'مقدار',Sa.UnitPrice  AS'قیمت واحد'
            FROM __SPArticle__ Sa WHERE Sa.SPId={1} AND Sa.FPID={2}", FPId, SPID, FPId), connectionString);
            da.Fill(dt);
            return dt;
        }

        /// <summary>
        /// Changes only rows whose Status is currently PENDING, matched by TaxId, SPId and the
        /// sandbox flag, and appends des to SDesc. The default status is the text Failed.
        /// </summary>
        public bool UpdatePendingFactorsStatus(string TaxId, string SPId, string des, string status = "Failed")
        {
            try
            {
                connection.Open();
                SqlCommand command = new SqlCommand();
                command.CommandText = "update __TaxPayersRepOps__ set Status = @Status , SDesc = SDesc + ' - ' + @SDesc WHERE TaxId = @TaxId AND SPId=@SPId AND Status='PENDING' AND IsSandbox = @IsSandbox";
                command.Parameters.AddWithValue("TaxId", TaxId);
                command.Parameters.AddWithValue("SDesc", des);
                command.Parameters.AddWithValue("SPId", SPId);
                command.Parameters.AddWithValue("Status", status);
                command.Parameters.AddWithValue("IsSandbox", RunTimeData.ServerUrl.Contains("sandbox") == true ? 1 : 0);
                command.Connection = connection;
                int returnValue = command.ExecuteNonQuery();
                connection.Close();
                if (returnValue > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                connection.Close();
                return false;
            }
        }

        /// <summary>
        /// Returns up to topCount of the newest rows, 500 by default, that are neither CANCEL nor
        /// SUCCESS and carry a non-empty UId. The left join keeps rows with no invoice, and for
        /// those FactorNo and SPDate are NULL.
        /// </summary>
        public DataTable GetAllPendingAndNotFoundInvoices(int topCount = 500)
        {
            DataTable dt = new DataTable();
            var da = new SqlDataAdapter(string.Format(@"select top {0} SPF.FactorNo, SPF.SPDate,TPR.* from __TaxPayersRepOps__ TPR
                LEFT join __SPFactor__ SPF on (SPF.Id=TPR.SPId AND SPF.FPId=TPR.FPId)
                where Status not in ('CANCEL','SUCCESS') AND TaxId like @MemoryId + '%' AND (UId is not null and UId <> '') AND TPR.IsSandbox = {1} ORDER BY TPR.Id desc", topCount.ToString(), RunTimeData.ServerUrl.Contains("sandbox") == true ? 1 : 0), connectionString);
            da.SelectCommand.Parameters.AddWithValue("MemoryId", RunTimeData.MemoryId ?? "");
            da.Fill(dt);
            return dt;
        }

        /// <summary>
        /// True when any row has this Uid and the MemoryId prefix, whatever its sandbox flag.
        /// </summary>
        public bool IsExistUid(string Uid)
        {
            var command = new SqlCommand("select count(*) from __TaxPayersRepOps__ where Uid = @Uid AND TaxId like @MemoryId + '%' ", connection);
            command.Parameters.AddWithValue("Uid", Uid ?? "");
            command.Parameters.AddWithValue("MemoryId", RunTimeData.MemoryId ?? "");
            connection.Open();
            var result = command.ExecuteScalar();
            connection.Close();
            return Convert.ToBoolean(result);
        }

        /// <summary>
        /// Returns the distinct input tax IDs that pass both WHERE conditions. No ID with a CANCEL
        /// or SUCCESS row is returned, since the count condition requires zero such rows.
        /// </summary>
        public List<string> getNotExistTaxIdsInDatabase(List<string> taxIds)
        {
            List<string> result = new List<string>();
            string sql = @"SELECT distinct t2.TaxId FROM( VALUES {0}) AS t2(TaxId)
                            LEFT JOIN __TaxPayersRepOps__ AS t1 ON t1.TaxId = t2.TaxId
                            WHERE (t1.TaxId IS NULL OR t1.Status NOT IN ('CANCEL','SUCCESS') or not (t1.Status = 'FAILED' and FPId >= 2000))
                            and (select count(Id) from __TaxPayersRepOps__ where TaxId = t2.TaxId and Status in('CANCEL','SUCCESS') or (t1.Status = 'FAILED' and FPId >= 2000)) = 0";
            string str = "";
            int i = 0;
            foreach (string item in taxIds)
            {
                // Builds the VALUES list with each single quote doubled. ["A","B"] becomes ('A'),
                // then ('B'), separated by a comma and newline. An empty list leaves VALUES with
                // nothing after it, which fails as SQL, and errors here are not caught.
                str += "('" + item?.Replace("'", "''") + "')" + (i++ < taxIds.Count - 1 ? ", \n" : "\n");
            }
            sql = string.Format(sql, str);
            DataTable dt = new DataTable();
            var da = new SqlDataAdapter(sql, connectionString);
            da.Fill(dt);
            foreach (DataRow dataRow in dt.Rows)
            {
                result.Add(dataRow.ItemArray[0].ToString());
            }
            return result;
        }

        /// <summary>
        /// Returns the newest row for spid, fpid and ins under the current sandbox flag and
        /// MemoryId prefix, as its column values in table order. It returns an empty list when
        /// nothing matches.
        /// </summary>
        public List<string> getTaxPayersRepOps(int spid, int fpid, int ins)
        {
            List<string> result = new List<string>();
            int isSandbox = RunTimeData.ServerUrl.Contains("sandbox") == true ? 1 : 0;
            var command = new SqlCommand($"select top 1 * from __TaxPayersRepOps__ where spid = {spid} AND fpid = {fpid} AND ins = {ins} AND IsSandbox = {isSandbox} AND TaxId like @MemoryId + '%' ORDER BY Id DESC", connection);
            command.Parameters.AddWithValue("MemoryId", RunTimeData.MemoryId ?? "");
            connection.Open();
            var reader = command.ExecuteReader();
            while (reader.Read())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    result.Add(reader.GetValue(i).ToString());
                }
            }
            connection.Close();
            return result;
        }

        /// <summary>
        /// Returns the newest row with this taxId under the current sandbox flag, whatever its
        /// MemoryId prefix. It returns an empty list when nothing matches.
        /// </summary>
        public List<string> getTaxPayersRepOpsByTaxId(string taxId)
        {
            List<string> result = new List<string>();
            int isSandbox = RunTimeData.ServerUrl.Contains("sandbox") == true ? 1 : 0;
            var command = new SqlCommand($"select top 1 * from __TaxPayersRepOps__ where taxId = @taxId AND IsSandbox = {isSandbox} ORDER BY Id DESC", connection);
            command.Parameters.AddWithValue("taxId", taxId ?? "");
            connection.Open();
            var reader = command.ExecuteReader();
            while (reader.Read())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    result.Add(reader.GetValue(i).ToString());
                }
            }
            connection.Close();
            return result;
        }

        /// <summary>
        /// Finds the newest row with this taxId, takes the first row with a higher Id under the
        /// same sandbox flag, and returns the date and time of that row's invoice, followed by
        /// every __SPFactor__ column and then that row's own columns.
        /// </summary>
        public List<string> getNextFactorByTaxId(string taxId)
        {
            List<string> result = new List<string>();
            int isSandbox = RunTimeData.ServerUrl.Contains("sandbox") == true ? 1 : 0;
            // An unknown taxId makes the inner Id NULL, so id > NULL matches nothing and the list
            // comes back empty. The next row may belong to any memory prefix.
            var command = new SqlCommand($@"select CONVERT(VARCHAR(12),CONVERT(date, SPF.SPDate))+' ' + CONVERT(VARCHAR(12), CONVERT(time, SPF.ETime)),*from __SPFactor__ spf inner join 
                (select top 1 * from __TaxPayersRepOps__ tpr where id >
                (select top 1 Id from __TaxPayersRepOps__ where TaxId = @taxId and IsSandbox=tpr.IsSandbox Order By Id Desc)
                and tpr.IsSandbox={isSandbox}
                order by id asc) NextInvoice
                on(spf.id = NextInvoice.spid and spf.FPId = NextInvoice.FPId)", connection);
            command.Parameters.AddWithValue("taxId", taxId ?? "");
            connection.Open();
            var reader = command.ExecuteReader();
            while (reader.Read())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    result.Add(reader.GetValue(i).ToString());
                }
            }
            connection.Close();
            return result;
        }

        /// <summary>
        /// Mirrors getNextFactorByTaxId, taking the nearest row with a lower Id instead of a higher
        /// one.
        /// </summary>
        public List<string> getPreviousFactorByTaxId(string taxId)
        {
            List<string> result = new List<string>();
            int isSandbox = RunTimeData.ServerUrl.Contains("sandbox") == true ? 1 : 0;
            var command = new SqlCommand($@"select CONVERT(VARCHAR(12),CONVERT(date, SPF.SPDate))+' ' + CONVERT(VARCHAR(12), CONVERT(time, SPF.ETime)),*from __SPFactor__ spf inner join 
                (select top 1 * from __TaxPayersRepOps__ tpr where id <
                (select top 1 Id from __TaxPayersRepOps__ where TaxId = @taxId and IsSandbox=tpr.IsSandbox Order By Id Desc)
                and tpr.IsSandbox={isSandbox}
                order by id desc) PreviousInvoice
                on(spf.id = PreviousInvoice.spid and spf.FPId = PreviousInvoice.FPId)", connection);
            command.Parameters.AddWithValue("taxId", taxId ?? "");
            connection.Open();
            var reader = command.ExecuteReader();
            while (reader.Read())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    result.Add(reader.GetValue(i).ToString());
                }
            }
            connection.Close();
            return result;
        }

        /// <summary>
        /// Deletes only the FAILED rows with this tax ID under the current sandbox flag, doubling
        /// quotes in the ID. It returns true whenever the statement runs, even when no row was
        /// deleted.
        /// </summary>
        public bool deleteTaxPayersRepOpsByTaxID(string TaxId) 
        {            
            bool result = false;
            try
            {
                int isSandbox = RunTimeData.ServerUrl.Contains("sandbox") == true ? 1 : 0;
                string sql= $"DELETE FROM __TaxPayersRepOps__ WHERE Status = 'FAILED' AND taxId = '{TaxId?.Replace("'", "''")}' AND IsSandbox = {isSandbox}";
                RunQuery(sql);
                result = true;
            }
            catch (Exception ex)
            {
                result = false ;
            }
            return result;
        }

        /// <summary>
        /// Lists the articles of the invoice with this type, period and number, each with its
        /// merchandise Code, TaxCode and Name. A failure returns an empty table and blanks the
        /// stored credentials through getRecords.
        /// </summary>
        public DataTable getFactorArticles(string factorNo, string factorType, string factorFpid)
        {
            
            string sql = $"select ME.Code,ME.TaxCode,me.Name,SPA.* from __SPArticle__ SPA " +
                            $"inner join __Merchandise__ ME on (SPA.merchandiseId = ME.Id and SPA.FPId = ME.FPId) " +
                            $"inner join __SPFactor__ SPF on (SPF.Id=SPA.SPId and SPF.FPId=SPA.FPId) " +
                            $"where SPF.factortype = @factorType and SPf.fpid = @factorFpid and SPF.FactorNo = @factorNo";
            return getRecords(sql, new SqlParameter("factorType", factorType), new SqlParameter("factorFpid", factorFpid), new SqlParameter("factorNo", factorNo));
        }
        /// <summary>
        /// Fills a table through a parameterised adapter. On error it shows the message, blanks and
        /// saves the stored user and password, and returns the table as it stands.
        /// </summary>
        private DataTable getRecords(string query, params SqlParameter[] parameters)
        {
            DataTable dt = new DataTable();
            try
            {
                var da = new SqlDataAdapter(query, connectionString);
                da.SelectCommand.Parameters.AddRange(parameters);
                da.Fill(dt);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Settings.Default.DataBaseUser = Settings.Default.DataBasePass = "";
                Settings.Default.Save();
            }
            return dt;
        }

        /// <summary>
        /// Returns the Id of the first __SPFactor__ row with this number, type and period, and 0
        /// when none matches. The cast requires Id to be an int; any other type throws and, after
        /// the message, also gives 0.
        /// </summary>
        public int getFactorIdByNoFPIdType(string FactorNo,string FPId ,int factorType)
        {
            int SPId = 0;
            try
            {
                connection.Open();
                SqlCommand command = new SqlCommand();                
                command.CommandText = "SELECT Id FROM __SPFactor__  WHERE FactorNo = @txtFactorNo AND FactorType = @factorType AND FPId = @FPId";
                command.Parameters.AddWithValue("txtFactorNo",FactorNo);
                command.Parameters.AddWithValue("FPId", FPId);
                command.Parameters.AddWithValue("factorType", factorType);
                command.Connection = connection;
                var result =  command.ExecuteScalar();
                connection.Close();
                SPId = (result != DBNull.Value && result != null) ? (int)result : 0;
                return SPId;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                connection.Close();
                return SPId;
            }  
            
        }

        /// <summary>
        /// True when at least one record with this TaxId and SPId, under the current sandbox flag,
        /// joins to an invoice with the given number and type and has one of the listed statuses.
        /// </summary>
        public bool CheckTaxPayerOpsStatus(string TaxId, string factorNo,int factorType,int SPId, string status)
        {
            try
            {
                int isSandbox = RunTimeData.ServerUrl.Contains("sandbox") == true ? 1 : 0;
                connection.Open();
                SqlCommand command = new SqlCommand();             
                // status is placed into IN ( ) as it stands, so it must already be a quoted,
                // comma-separated list such as 'SUCCESS','PENDING'. Because the WHERE tests SPF
                // columns, records without a matching invoice never count, despite the LEFT JOIN.
                command.CommandText = "SELECT * FROM __TaxPayersRepOps__ TPR LEFT JOIN __SPFactor__ SPF ON ( TPR.SPId = SPF.Id AND TPR.FPId = SPF.FPId )WHERE SPF.FactorNo = @FactorNo AND SPF.FactorType = @FactorType AND TPR.TaxId = @TaxId AND TPR.SPId = @SPId AND TPR.Status in ( " +status +" ) AND TPR.IsSandbox = @IsSandbox ";
                command.Parameters.AddWithValue("FactorNo", factorNo);
                command.Parameters.AddWithValue("SPId", SPId);
                command.Parameters.AddWithValue("FactorType", factorType);
                command.Parameters.AddWithValue("TaxId", TaxId);
                command.Parameters.AddWithValue("IsSandbox", isSandbox);
                command.Connection = connection;                
                var reader = command.ExecuteReader();
                DataTable dt = new DataTable();
                dt.Load(reader);
                connection.Close();
                if(dt.Rows.Count > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                connection.Close();
                return false;
            }
        }
        /// <summary>
        /// Lists fiscal periods with Id above 0 as name and value pairs. A failure blanks the
        /// stored credentials and returns an empty table.
        /// </summary>
        public DataTable GetFPIdS()
        {
            string sql = "SELECT Name as name,Id as value FROM __FiscalPeriod__ WHERE Id > 0";
            DataTable dt = new DataTable();
            try
            {
                var da = new SqlDataAdapter(sql, connectionString);
                da.Fill(dt);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Settings.Default.DataBaseUser = Settings.Default.DataBasePass = "";
                Settings.Default.Save();
            }
            // Each name goes through CodepageConvertor.fromTadbir before it is returned, as
            // GetMerchandiseDescription does with merchandise names.
            CodepageConvertor convertor = new CodepageConvertor();
            foreach (DataRow dr in dt.Rows)
            {
                dr["name"] = convertor.fromTadbir( dr["name"].ToString()) ;
            }
            return dt;
        }
    }    
}
