/*
 * Loads a space-delimited file of integer population rows into a SQL Server table, showing
 * progress in a Windows Forms window. When the form loads, it starts RunLoad on a background
 * thread. RunLoad builds the connection string from registry settings and then calls LoadFile with
 * the single command-line argument that Main stored in global.args. LoadFile empties the target
 * table and skips a header line. It then parses each line into one parameter set through
 * PopulateParms and sends rows five at a time as one multi-statement command built by
 * MakeQueryParts. A successful load exits the application; otherwise the window stays open showing
 * the log.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.IO;


namespace QUALANIX
{
	/// <summary>
	/// Summary for Load. Loads input space-delimited file to a SQL server table.
	/// </summary>
	public class LoadPopulation : System.Windows.Forms.Form
	{
        internal System.Windows.Forms.ImageList ilStandard;
        private System.Windows.Forms.PictureBox QUALANIXPicture;
        private System.Windows.Forms.PictureBox PsiPicture;
        private System.Windows.Forms.Label label1;
		private System.Windows.Forms.RichTextBox LogWindow;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Number of INSERT statements packed into one command, so each round trip writes this many
        /// rows.
        /// </summary>
        public const int batchSize = 5;
	    private bool PauseBeforeExit=false;
	    private bool Skip_first_row=true;

        public int rowCount = 0;
        /// <summary>
        /// A load is abandoned when the count of unparsable lines exceeds this, so the sixth bad
        /// line stops it.
        /// </summary>
        public int maxErrors = 5;
        /// <summary>
        /// A progress line is logged each time the count of loaded rows is a multiple of this
        /// value, starting with 0.
        /// </summary>
        public int checkPoint = 25000;
        public int maxRowsToLoad = 10000000;

        public string target_table = "area_population";

		/// <summary>
		/// Parallel to strat_types by index; MakeQueryParts reads both arrays with the same index,
		/// so they must stay the same length.
		/// </summary>
		public string[] strat_columns  = {"fips_stco","sex_cat","age_cat", "race_cat"};
		public SqlDbType[] strat_types = {SqlDbType.Int, SqlDbType.TinyInt, SqlDbType.TinyInt,SqlDbType.TinyInt } ;

		/// <summary>
		/// With the four stratum columns, each data line must carry 16 integer tokens in this
		/// order: four strata, then twelve yearly counts.
		/// </summary>
		public string[] population_columns = {"pop_1995", "pop_1996", "pop_1997",
			"pop_1998","pop_1999","pop_2000","pop_2001","pop_2002","pop_2003","pop_2004","pop_2005",
			"pop_2006"};
		public LoadPopulation() {
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

        /// <summary>
        /// Runs on the worker thread started by LoadPopulation_Load. A true result from LoadFile
        /// closes the application. Any failure instead leaves the log visible with a prompt to
        /// close the window.
        /// </summary>
        public void RunLoad() {
            GetDatabaseDSNandHelpLocation();
            string fn = null;
            try {
                // Exactly one argument is accepted; zero or several only log an error.
                if (global.args.Length != 1) {
                    Log("\n\nError.  You must pass the filename to this program.");
                } else {
                    fn = global.args[0];
                    if (LoadFile(fn))
                        ExitProgram();
                }
                Log("\n\nClick the X to close this window");
            } catch (Exception Ex) {
                Log(Ex.ToString());
            }
        }


		/// <summary>
		/// Starts the load on a background thread
		/// </summary>
		private void LoadPopulation_Load(object sender, System.EventArgs e)
		{
            // The load runs off the UI thread so the form can keep repainting and receive log
            // lines while rows are inserted.
            Thread t = new Thread(new ThreadStart(RunLoad));
            t.Start();

		}


		public void Log (string msg) {
			// The load thread hands its log lines to the UI thread that owns the window.
			if (LogWindow.InvokeRequired) {
				LogWindow.BeginInvoke(new Action<string>(Log), msg);
				return;
			}
			LogWindow.AppendText(msg+"\n");
		}

		/// <summary>
		/// Appends msg in bold dark red, preceded by an empty line, using the same UI-thread
		/// marshalling as Log.
		/// </summary>
		public void LogBold (string msg) {
			if (LogWindow.InvokeRequired) {
				LogWindow.BeginInvoke(new Action<string>(LogBold), msg);
				return;
			}
			LogWindow.AppendText("\n");
			// The current selection style is saved so it can be restored, making only this message
			// styled and not later text.
			Color curColor = LogWindow.SelectionColor;
			Font   curFont = LogWindow.SelectionFont;
			LogWindow.SelectionColor = Color.DarkRed;
			LogWindow.SelectionFont = new Font(curFont, FontStyle.Bold);
			LogWindow.AppendText(msg+"\n");
			LogWindow.SelectionColor = curColor;
			LogWindow.SelectionFont = curFont;
		}

		/// <summary>
		/// Opens and immediately closes a connection to global.dsn as a reachability test, showing
		/// a message box and returning false if that throws.
		/// </summary>
		private bool CheckForDatabaseConnectivity()
		{
			try
			{
                SqlConnection conn = new SqlConnection(global.dsn);
				conn.Open();
				conn.Close();
				return true;
			}
			catch ( Exception )
			{
                MessageBox.Show("ERROR - Program cannot connect to the database\n\nConnection String = '" + global.dsn + "'\n\nProgram will exit now");
				return false;
			}

		}

		/// <summary>
		/// Determine what DSN should be used for SQL Server database connection.
		/// This can be specified in the registry, or will default to the local instance.
		/// </summary>
		public void GetDatabaseDSNandHelpLocation() {
			string serverName=null;
			string databaseName=null;
			string authtype=null;
			string userName=null;
			string password=null;

			// Try to get a database name from the registry.
			try
			{
				// The current-user key is checked first, and the machine-wide key is used only
				// when the user key is absent.
				Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Agency for Healthcare Research and Quality\Quality Indicators");

				if (regKey == null)
				{
					regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Agency for Healthcare Research and Quality\Quality Indicators");
				}
				if (regKey == null)
				{
					Log("\n\nThis software has not been entered into your registry.\nAttempting to connect to the default local database using Windows NT authentication. \n");
					// With no key at all, global.dsn keeps its default local-instance value.
					return;
				}

				object serverNameObj = regKey.GetValue("IS_SQLSERVER_SERVER");
				object databaseNameObj = regKey.GetValue("IS_SQLSERVER_DATABASE");
				object authtypeObj = regKey.GetValue("IS_SQLSERVER_AUTHENTICATION");
				object userNameObj = regKey.GetValue("IS_SQLSERVER_USERNAME");
				object passwordObj = regKey.GetValue("IS_SQLSERVER_PASSWORD");
				object helpLocation = regKey.GetValue("HELP_PATH");

				if (serverNameObj != null)
				{
					serverName = serverNameObj.ToString();
				}
				if (databaseNameObj != null)
				{
					databaseName = databaseNameObj.ToString();
				}
				if (authtypeObj != null)
				{
					authtype = authtypeObj.ToString();
				}
				if (userNameObj != null)
				{
					userName = userNameObj.ToString();
				}
				if (passwordObj != null)
				{
					password = passwordObj.ToString();
				}
				string helpPath;
				if (helpLocation != null)
				{
					helpPath = helpLocation.ToString();
					if (!helpPath.EndsWith("\\"))
						helpPath += "\\";
				}
				Log ("Registry settings:\n\t Server:\t" + serverName +	
					"\n\t DB: \t" + databaseName+
					"\n\t Auth:\t" + authtype+
					"\n\t Login:\t" + userName+
					"\n");
				// An empty or missing server also leaves the default connection string untouched,
				// whatever the other values are.
				if ((serverName==null) || (serverName.Equals("")))
				{
					Log("No server specified in your registry.  Using default.");
					return;
				}

				if ((databaseName==null) || (databaseName.Equals("")))
				{
					Log("No database specified in your registry.  Using 'qualityindicators'");
					databaseName="qualityindicators";
				}

				// Only the values "1" (SQL login) and "0" (integrated security) replace
				// global.dsn; any other authentication value keeps the default.
				if ((authtype!=null) && authtype.Equals("1"))
				{
					if ((userName==null) || (userName.Equals("")))
					{
						Log("Authtype = 1, but no database login provided.  Using sa.");
						userName="sa";
					}

					Log("Authtype = 1, so using SQL authentication.");
                    global.dsn = "Data Source=" + serverName + ";Initial Catalog=" + databaseName + ";User Id=" + userName + ";Password=" + password + ";";
				}
				if ((authtype!=null) && authtype.Equals("0"))
				{
					Log("Authtype = 0, so using Windows NT authentication.");
                    global.dsn = "Data Source=" + serverName + ";Initial Catalog=" + databaseName + ";Integrated Security=SSPI";
				}

			}
			catch ( Exception e)
			{
				Log(e.ToString());
			}
		}




		/// Clean up any resources being used.
		protected override void Dispose( bool disposing )
		{
			if( disposing ) {
                if( components != null )
                    components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Designer-generated layout; its last step wires the Load event to LoadPopulation_Load,
        /// which is what starts the load.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(LoadPopulation));
            this.ilStandard = new System.Windows.Forms.ImageList(this.components);
            this.QUALANIXPicture = new System.Windows.Forms.PictureBox();
            this.PsiPicture = new System.Windows.Forms.PictureBox();
            this.label1 = new System.Windows.Forms.Label();
            this.LogWindow = new System.Windows.Forms.RichTextBox();
            this.SuspendLayout();
            // 
            // ilStandard
            // 
            this.ilStandard.ImageSize = new System.Drawing.Size(16, 16);
            this.ilStandard.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // QUALANIXPicture
            // 
            this.QUALANIXPicture.Image = ((System.Drawing.Image)(resources.GetObject("QUALANIXPicture.Image")));
            this.QUALANIXPicture.Location = new System.Drawing.Point(0, 0);
            this.QUALANIXPicture.Name = "QUALANIXPicture";
            this.QUALANIXPicture.Size = new System.Drawing.Size(432, 96);
            this.QUALANIXPicture.TabIndex = 32;
            this.QUALANIXPicture.TabStop = false;
            // 
            // PsiPicture
            // 
            this.PsiPicture.Image = ((System.Drawing.Image)(resources.GetObject("PsiPicture.Image")));
            this.PsiPicture.Location = new System.Drawing.Point(8, 96);
            this.PsiPicture.Name = "PsiPicture";
            this.PsiPicture.Size = new System.Drawing.Size(272, 464);
            this.PsiPicture.TabIndex = 33;
            this.PsiPicture.TabStop = false;
            // 
            // label1
            // 
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(352, 120);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(248, 32);
            this.label1.TabIndex = 35;
            this.label1.Text = "Load Census Population";
            // 
            // LogWindow
            // 
            this.LogWindow.Location = new System.Drawing.Point(288, 160);
            this.LogWindow.Name = "LogWindow";
            this.LogWindow.Size = new System.Drawing.Size(360, 400);
            this.LogWindow.TabIndex = 36;
            this.LogWindow.Text = "";
            // 
            // LoadPopulation
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.BackColor = System.Drawing.Color.Silver;
            this.ClientSize = new System.Drawing.Size(656, 574);
            this.Controls.Add(this.LogWindow);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.PsiPicture);
            this.Controls.Add(this.QUALANIXPicture);
            this.Name = "LoadPopulation";
            this.Text = "QUALANIX QI Population Loader";
            this.Load += new System.EventHandler(this.LoadPopulation_Load);
            this.ResumeLayout(false);

        }
        #endregion

		private void MakeQueryParts(string id, out string query, out SqlParameter[] parms) {
			int numStratCols = strat_columns.Length;
			int numYrs = population_columns.Length;
			int numCols = numStratCols + numYrs;

			query = "";

			string vNamesString = "";
			parms = new SqlParameter[numCols];

			int i;
			string v;

			for (i=0; i<numStratCols; i++) {
				v = "@" + strat_columns[i] + id;
				vNamesString += v+", ";
				query+= strat_columns[i]+", ";
				parms[i] = new SqlParameter (v, strat_types[i]);
			}
			for (i=0; i<numYrs; i++) {
				v = "@" + population_columns[i] + id;
				vNamesString += v;
                query += population_columns[i];
				// The separator is left off after the last year column so the column and value
				// lists close cleanly.
				if (i != numYrs-1) {
					vNamesString += ", ";
                    query += ", ";
				}
				parms[i+strat_columns.Length] = new SqlParameter (v, SqlDbType.Int);			
			}
			query = "INSERT INTO " + target_table + " (" +  query + ") VALUES ("+vNamesString+")\n";
		}
		
		
		/// <summary>
		/// Parses space-separated integers into parms in order. Runs of spaces are skipped because
		/// empty tokens are ignored. A token that fails to parse, or an extra token past the last
		/// parameter, is caught here and makes the method return false. So does a line with fewer
		/// tokens than parameters.
		/// </summary>
		private bool PopulateParms(string line, ref SqlParameter[] parms) {
			// what we'll get here is a string of column values that is a member of a batch
			// that won't be inserted into the database until all the strings we need are read.
			// splitting based on ' ' should be enough for this fixed length file
			
			string s="";
			// Counts tokens stored so far; it is also the index of the next parameter to fill.
			int counter=0;
			
			// A trailing space makes the final token flush through the same branch as the others.
			line += " ";

			foreach (char c in line) {
				if (c!=' ')
					s+=c;
					// start building values.
				else {
					if (!s.Equals(""))
					{
						try { // go to next value
                            parms[counter].Value = Int32.Parse(s);
							s="";
							counter++;
						}
						catch (Exception e) {
							Log("Error converting" + e.ToString());
							return false;
						}
					}
				}
			}
			// Success requires exactly one token per parameter, e.g. 16 for the default columns; a
			// short line returns false.
			return counter == parms.Length;
		}

		/// <summary>
		/// Returns false on any failure, after logging it. The truncation happens before reading,
		/// so an abort leaves the table holding only the batches already inserted.
		/// </summary>
		private bool LoadFile(string fn)
		{
			 

			// Truncate the table

			SqlConnection cnn = null;
			SqlCommand cmd = null;
			StreamReader sr = null;
			string curDataRow=null;

			DateTime start;
			string qry="";
			// One parameter array per statement slot. Slot i is bound to the statements with
			// suffix "_p" + i, so filling parms[i] sets row i of the batch.
			SqlParameter[][] parms = new SqlParameter[batchSize][];
			int numCols = strat_columns.Length+population_columns.Length;
			for (int i=0; i<batchSize; i++) {
				string qryPart;
				MakeQueryParts("_p"+i, out qryPart, out parms[i]);
				qry+="  "+qryPart+"\n";
			}

			try
			{
				sr = new StreamReader(fn);

				try {
					cnn = new SqlConnection(global.dsn);
					cnn.Open();
				}
				catch (SqlException e) {
					Log("Error opening database: " + e.ToString());
					return false;
				}


				start = DateTime.Now;

				Log("Clearing previous data from "+target_table+" table");
				try { 
					// TRUNCATE runs with a 300-second timeout before any rows are read.
					cmd = new SqlCommand("TRUNCATE TABLE "+target_table, cnn);
					cmd.CommandTimeout=300;
					cmd.ExecuteNonQuery();
				} catch (SqlException) {
					Log("Error deleting old data " );
					return false;
				}

				LogBold("\nThis program needs to load approximately 650,000 population records.\n\nDO NOT CLOSE THE WINDOW BEFORE IT COMPLETES\n");

			
				int numErrors=0;
				int rowNum=0;
			

				// One command holds all five INSERT statements and all their parameters. A single
				// ExecuteNonQuery therefore inserts five rows.
				cmd = new SqlCommand(qry, cnn);
				for (int i=0; i<batchSize; i++) {
					for (int j=0; j<numCols; j++) {
						cmd.Parameters.Add(parms[i][j]);
					}
				}

				int batchval=0;

				// The first line is treated as a header and discarded; a file with no lines at all
				// fails here.
				if (Skip_first_row) {
					if (sr.ReadLine() == null) {
						Log("The file is empty");
						return false;
					}
				}
				while( (curDataRow=sr.ReadLine()) != null) {
					if (rowNum % checkPoint == 0)
						Log(rowNum+" rows loaded...");
					if (rowNum == maxRowsToLoad)
						break;
	  	 		
					// A bad line is skipped without advancing batchval or rowNum, so the next good
					// line overwrites the same slot.
					if ( PopulateParms(curDataRow, ref parms[batchval]) == false) {
						numErrors++;
						if ( numErrors > maxErrors) {
							Log("Too many errors. quitting");
							return false;
						}
						
						continue;
					}					
					batchval++;
	      	
					// insert
					try
					{
						// Only a full batch is sent. With 650,003 good rows, 130,000 batches go
						// out here and 3 rows remain in slots 0 to 2.
						if (batchval==batchSize) {
							cmd.ExecuteNonQuery();
							batchval = 0;
						}
					}

					catch ( Exception e ){
						Log("Error saving: "+e.ToString());
						return false;
					}
                    

					rowNum ++;
				}

				Log("Read "+rowNum+" rows from the file "+fn);

				// Leftover rows below a full batch cannot use the five-statement command, which
				// would also insert stale values from unused slots.
				if (batchval != 0) {
					Log("\n\nAdding the remaining "+batchval+" rows.");
					SqlParameter[] tempParms;
					try {
						// An empty suffix gives a single-row INSERT. Each leftover slot's values
						// are copied into it and sent one at a time.
						MakeQueryParts ("" , out qry, out tempParms);
						cmd = new SqlCommand(qry, cnn);
						for (int j=0; j<tempParms.Length; j++) {
							cmd.Parameters.Add(tempParms[j]);
						}
						for (int i=0; i<batchval; i++) {
							for (int j=0; j<tempParms.Length; j++) {
								tempParms[j].Value = parms[i][j].Value;
							}
							cmd.ExecuteNonQuery();
						}
					} catch (Exception e) {
						Log("Error saving: "+e.ToString());
						return false;
					}
				}

				DateTime stop = DateTime.Now;
				TimeSpan elapsed = stop-start;
				double et = Math.Round(elapsed.TotalSeconds, 1);

				Log("Loaded "+rowNum+" in "+et+" seconds");

				if (PauseBeforeExit) {
					MessageBox.Show("All done!");
				}
			}
			catch ( Exception e)
			{
				Log(e.ToString());
				return false;
			}
			finally
			{
				// Reader and connection are closed on every exit path, including the early
				// returns; a failure while closing the connection is ignored.
				if (sr!=null)
					sr.Close();
				try {
					if (cnn!=null && cnn.State == ConnectionState.Open)
						cnn.Close();
				}
				catch ( Exception ) {
				}
			}

			return true;

		}
        public void ExitProgram()
        {
            Application.Exit();
        }
    }
	
	/// <summary>
	/// Static holder shared by Main and the form: the connection string, defaulting to a local
	/// named instance with integrated security, and the command-line arguments.
	/// </summary>
	public class global { // use for static stuff I can't for the life of me figure out how to declare static in MainApp
        public static string dsn = "Data Source=(local)\\ahrqqi;Initial Catalog=qualityindicators;Integrated Security=SSPI";
		public static string[] args=null;    
		
		public const string ReleaseDate="August 31, 2005";
		public const string ReleaseVersion="1.0";
	}

	class MainApp {
		/// <summary>
		/// Windows Forms requires a single-threaded apartment on the UI thread.
		/// </summary>
		[STAThread]
        static void Main(string[] args)
		{
			// Arguments are stored before the form is created so RunLoad can read them from the
			// worker thread.
			global.args=args;
            LoadPopulation frmLoad = new LoadPopulation();
			Application.Run(frmLoad);
		}
	}
	
}
