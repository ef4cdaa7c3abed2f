/*
 * Holds one survey's settings and question list, serialized as XML with root Survey, and turns raw
 * answer lines into per-question statistics and text exports. traiteFile splits the answer text
 * into lines and keeps them. It feeds each line through traiteLigne under the given date, mode and
 * device filters, then has every question recompute its figures via traiteStats; retraiteFile
 * replays the kept lines after clearing stats. The filter fields dateFrom, dateTo, mode, deviceID
 * and deviceName are shared state read by depuis, device and exporte, and exporte overwrites them
 * for per-day passes before restoring them. traiteFile must run before retraiteFile so that lines
 * is set.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO.Compression;
using System.Xml.Serialization;
using System.Globalization;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Channels;
using System.Net.NetworkInformation;
using System.ServiceModel.Syndication;


namespace QuaviZo.sources
{
	/// <summary>
	/// Microenquête
	/// </summary>
	[XmlRoot("Survey")]
	[Obfuscation(Exclude = true)]
	public class Survey {
		#region Paramètres

		/// <summary>Titre de l'application web</summary>
		public string title = string.Empty;

		/// <summary>GUID de l'application web</summary>
		public string guid = string.Empty;

		/// <summary>Id max des questions</summary>
		public int maxid;

        /// <summary>design choisi pour l'enquête</summary>
        public int designID;

		/// <summary>Montrer les statistiques</summary>
		public bool showStats;

        /// <summary>Montrer le pie</summary>
        public bool showPie;

		/// <summary>Statistiques par défaut</summary>
		public int defaultStats;

		/// <summary>Intervalle entre 2 rapports</summary>
		public int rapportEvery;

		/// <summary>Type de rapport: 0 synthèse, 1 question par question</summary>
		public int rapportType;

        /// <summary>Type de rapport: 0 jour par jour, 1 depuis le début</summary>
        public int rapportType1;

		/// <summary>Nom du design de l'enquête</summary>
		public string designName = string.Empty;

		/// <summary>Id du logo</summary>
		public int logoID;

		/// <summary>Merci</summary>
		public string thanks = string.Empty;
        
        /// <summary>Choix du device</summary>
        public int jobID;

        /// <summary>Users</summary>
        public string users = string.Empty;

        /// <summary>Description du choix du device</summary>
        public string jobDescription = string.Empty;

        /// <summary>Nom pour l'export Excel</summary>
        public string excelFilename = string.Empty;

        /// <summary>paramètres sup</summary>
        public List<string> myParams = new List<string>();

        /// <summary>liste des questions</summary>
        public List<TVIssue> issues = new List<TVIssue>();

        #endregion

        #region Exporte
        [XmlIgnore]
		public int oldRapportEvery = 0;

        /// <summary>
        /// double traduction
        /// </summary>
        [XmlIgnore]
        public string traduc1 = string.Empty;

        /// <summary>
        /// Unlike traduc1, traduc2 to traduc9 carry no XmlIgnore, so XmlSerializer writes and reads
        /// them with the survey. traduc1 to traduc4 and traduc7 to traduc9 prefix the lines built
        /// by depuis, device and exporte, while traduc5 and traduc6 are handed to each question in
        /// traiteStats.
        /// </summary>
        public string traduc2 = string.Empty;

        public string traduc3 = string.Empty;

        public string traduc4 = string.Empty;

        public string traduc5 = string.Empty;

        public string traduc6 = string.Empty;

        public string traduc7 = string.Empty;

        public string traduc8 = string.Empty;

        public string traduc9 = string.Empty;

        /// <summary>
        /// Date Min
        /// </summary>
        [XmlIgnore]
        public DateTime dateFrom = DateTime.Now;

        /// <summary>
        /// Date Max
        /// </summary>
        [XmlIgnore]
        public DateTime dateTo = DateTime.Now;

        /// <summary>
        /// Device name (s'il exite)
        /// </summary>
        [XmlIgnore]
        public string deviceName = string.Empty;

        [XmlIgnore]
        public ScheduledJobs curGroup = null;

        /// <summary>
        /// Réinitialise les statistiques
        /// </summary>
        public void resetStats()
		{
			// Gives every question a new, empty stats list and a new totals object, so a replay of
			// the lines starts counting from nothing.
			if (issues.Count > 0) {
				for (int i = 0; i < issues.Count; i++)
				{
					issues[i].stats = new List<TELREVEXStats>();
					issues[i].total = new TELREVEXStatsTotal();
				}
			}
		}

		/// <summary>
		/// Re-traite les statistiques
		/// </summary>
		public void traiteStats()
		{
			if (issues.Count > 0)
			{
				for (int i = 0; i < issues.Count; i++)
				{
                    // traduc5 and traduc6 are copied into each question before its own traiteStats
                    // runs, so the question has them while recomputing.
                    issues[i].traduc5 = traduc5;
                    issues[i].traduc6 = traduc6;
                    issues[i].traiteStats();
				}
			}
		}

        /// <summary>
        /// Retraiter le fichier
        /// </summary>
		[XmlIgnore]
		public string[] lines = null;

        /// <summary>
        /// Date filter mode: 5 and 6 keep lines between dateFrom and dateTo inclusive, and any
        /// other value keeps lines from dateFrom on; -1 until a file has been processed.
        /// </summary>
        [XmlIgnore]
        public int mode = -1;

        /// <summary>
        /// 0 means no device filter; otherwise only lines whose first field parses to this id are
        /// counted.
        /// </summary>
        [XmlIgnore]
        public int deviceID = 0;

        /// <summary>
        /// Session data read by the parameter sections at the end of exporte; when null those
        /// sections are skipped.
        /// </summary>
        [XmlIgnore]
        public poll myPoll = null;

        /// <summary>
        /// Retraite le fichier (aprés avoir changé l'id, ou le type de réponse)
        /// Repasse les filtres
        /// </summary>
        public void retraiteFile(DateTime from,DateTime dateto,int _mode,int _deviceID,string deviceNameT)
        {
            try
            {
                dateTo = dateto;
                dateFrom = from;
                mode = _mode;
                deviceID = _deviceID;
                deviceName = deviceNameT;
                // Stats must be cleared first because traiteLigne only adds; without the reset,
                // each replay would add the same answers again.
                resetStats();
                // lines comes from an earlier traiteFile; if none ran, lines is null, the Length
                // access throws and the catch below only logs the message, leaving the stats
                // empty.
                if (lines.Length != 0)
                {
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string ligne1 = lines[i];
                        traiteLigne(ligne1, deviceID);
                    }
                }
                traiteStats();
            }
            catch (Exception e)
            {
                // Any exception ends this call; lines already handled keep their counts, and
                // traiteStats does not run if the failure came before it.
                Console.WriteLine("error: " + e.Message);
            }
        }

		/// <summary>
		/// Traite le fichier
		/// </summary>
		public void traiteFile(string xml,DateTime from, DateTime dateto,int _mode, int _deviceID,string deviceNameT)
		{
			try {
				dateTo = dateto;
                dateFrom = from;
				mode = _mode;
				deviceID = _deviceID;
                deviceName = deviceNameT;
				// Carriage returns are dropped so CRLF and LF text split into the same lines; the
				// array is kept for retraiteFile to replay.
				lines = xml.Replace("\r", "").Split('\n');
				// There is no resetStats call here, so the counts add to whatever the questions
				// already hold.
				if (lines.Length != 0)
				{
					for (int i = 0; i < lines.Length; i++)
					{
						string ligne1 = lines[i];
						traiteLigne(ligne1,deviceID);
					}
				}
				traiteStats();
			}
			catch (Exception e)
			{
				Console.WriteLine("error: "+ e.Message);
			}
		}


        /// <summary>
        /// Parses one answer line of the form device,date,question id,value[,answer] and, if it
        /// passes the filters, records it under each question with that id. Only the first four
        /// commas split fields, so the answer text may itself contain commas. Unparsable device or
        /// value fields become 0. An unparsable or non-positive question id drops the line, as does
        /// a date that fails to parse. The deviceID parameter, not the field, drives the device
        /// filter.
        /// </summary>
        public void traiteLigne(string ligne1, int deviceID)
        {
            var ic = new CultureInfo("fr-FR");
            string thisLine = ligne1;
            // Empty lines, such as the one left by a trailing newline, are ignored.
            if (thisLine == null || thisLine == "") return;
            int ix = thisLine.IndexOf(',');
            if (ix != -1)
            {
                string deviceIDS = thisLine.Substring(0, ix);
                thisLine = thisLine.Substring(ix + 1);
                ix = thisLine.IndexOf(',');
                if (ix != -1)
                {
                    string dateS = thisLine.Substring(0, ix);
                    thisLine = thisLine.Substring(ix + 1);
                    ix = thisLine.IndexOf(',');
                    if (ix != -1)
                    {
                        string answer = "";
                        string idS = thisLine.Substring(0, ix);
                        string valS = thisLine.Substring(ix + 1);
                        // Everything after the value's first comma becomes the free-text answer;
                        // with no comma the answer stays empty.
                        if (valS.Contains(','))
                        {
                            ix = valS.IndexOf(',');
                            if (ix != -1)
                            {
                                answer = valS.Substring(ix + 1);
                                valS = valS.Substring(0, ix);
                            }
                        }

                        int id = 0;
                        try
                        {
                            id = Int32.Parse(idS);
                        }
                        catch { };
                        if (id > 0)
                        {
                            // The loop does not stop on a match, so questions sharing an id each
                            // get their own record.
                            for (int ic1 = 0; ic1 < issues.Count; ic1++)
                            {
                                if (issues[ic1].id == id)
                                {
                                    int devID = 0;
                                    try
                                    {
                                        devID = Int32.Parse(deviceIDS);
                                    }
                                    catch { }
                                    int val = 0;
                                    try
                                    {
                                        val = Int32.Parse(valS);
                                    }
                                    catch { }
                                    DateTime dt = DateTime.Now;
                                    bool prepare = false;
                                    try
                                    {
                                        // Dots become slashes so that dates written with either
                                        // separator match the pattern: a four-digit year, then
                                        // month, day and 24-hour time.
                                        dateS = dateS.Replace('.', '/');
                                        dt = DateTime.ParseExact(dateS, "yyyy/M/d HH:mm:ss", ic);
                                        prepare = true;
                                    }
                                    catch { }
                                    if (prepare)
                                    {
                                        prepare = false;
                                        switch (mode)
                                        {
                                            case 5:
                                            case 6:
                                                // Both bounds are inclusive. With dateTo at the next
                                                // midnight, as in exporte's day passes, an answer
                                                // stamped exactly at that midnight is counted in two
                                                // consecutive days.
                                                if (dt >= dateFrom && dt <= dateTo) prepare = true;
                                                break;
                                            default:
                                                // Other modes have no upper bound, so dateTo is not
                                                // used.
                                                if (dt >= dateFrom) prepare = true;
                                                break;
                                        }
                                        // A deviceID of 0 disables this check.
                                        if (prepare && deviceID != 0 && devID != deviceID) prepare = false;
                                        if (prepare)
                                        {
                                            TELREVEXStats sts = new TELREVEXStats();
                                            sts.original = ligne1;
                                            sts.deviceID = devID;
                                            sts.dt = dt;
                                            sts.answer = answer;
                                            // Values 0 to 9 map to slots val1 to val10. For
                                            // example, value 2 sets sts.val3 and adds one to
                                            // total.val3 and total.total. Any other value still
                                            // adds a record, but with no slot set and the totals
                                            // unchanged.
                                            switch (val)
                                            {
                                                case 0:
                                                    sts.val1 = 1;
                                                    issues[ic1].total.val1++;
                                                    issues[ic1].total.total++;
                                                    break;
                                                case 1:
                                                    sts.val2 = 1;
                                                    issues[ic1].total.val2++;
                                                    issues[ic1].total.total++;
                                                    break;
                                                case 2:
                                                    sts.val3 = 1;
                                                    issues[ic1].total.val3++;
                                                    issues[ic1].total.total++;
                                                    break;
                                                case 3:
                                                    sts.val4 = 1;
                                                    issues[ic1].total.val4++;
                                                    issues[ic1].total.total++;
                                                    break;
                                                case 4:
                                                    sts.val5 = 1;
                                                    issues[ic1].total.val5++;
                                                    issues[ic1].total.total++;
                                                    break;
                                                case 5:
                                                    sts.val6 = 1;
                                                    issues[ic1].total.val6++;
                                                    issues[ic1].total.total++;
                                                    break;
                                                case 6:
                                                    sts.val7 = 1;
                                                    issues[ic1].total.val7++;
                                                    issues[ic1].total.total++;
                                                    break;
                                                case 7:
                                                    sts.val8 = 1;
                                                    issues[ic1].total.val8++;
                                                    issues[ic1].total.total++;
                                                    break;
                                                case 8:
                                                    sts.val9 = 1;
                                                    issues[ic1].total.val9++;
                                                    issues[ic1].total.total++;
                                                    break;
                                                case 9:
                                                    sts.val10 = 1;
                                                    issues[ic1].total.val10++;
                                                    issues[ic1].total.total++;
                                                    break;
                                            }
                                            issues[ic1].stats.Add(sts);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
		#endregion

		/// <summary>
		/// Retourne la ligne "depuis"
		/// </summary>
		public string depuis()
		{
			var ic = new CultureInfo("fr-FR");
			string s = "";
			// Mode 5 gives traduc7 plus dateFrom. Mode 6 gives traduc8, dateFrom, traduc9 and
			// dateTo. dateFrom uses day/month/year with French formatting, while dateTo uses the
			// current culture's short date.
			switch (mode)
			{
				case 5:
					s += traduc7 + dateFrom.ToString("dd/MM/yyyy", ic); //"Depuis le "
					break;
				case 6:
					s += traduc8 + dateFrom.ToString("dd/MM/yyyy", ic) + traduc9 + dateTo.ToShortDateString(); //"Du "+" au "
					break;
				default:
					DateTime dt = DateTime.Now;
					// In other modes, a dateFrom more than 19 years back is shown as traduc2
					// alone, with no date.
					dt = dt.AddYears(-19);
					if (dateFrom > dt)
					{
						s += traduc1 + dateFrom.ToString("dd/MM/yyyy", ic); //"Depuis le "
					}
					else
					{
						s += traduc2; //"Depuis le du début"
					}
					break;
			}
			return s;
		}

		/// <summary>
		/// Retourne la ligne "device"
		/// </summary>
		public string device()
		{
			string s = "";
			// An empty deviceName yields traduc4 alone; otherwise traduc3 is followed by the name.
			if (deviceName != "")
			{
				s += traduc3 + deviceName; //"Device: " 
			}
			else
			{
				s += traduc4; //"Tous les devices 
			}
			return s;
		}


        /// <summary>
        /// Tests bit number bit (0 to 9) of flag, the same as flag &amp; (1 &lt;&lt; bit). For
        /// example, flag 5 gives true for bits 0 and 2 and false for bit 1. Bits outside 0 to 9
        /// always return false.
        /// </summary>
        public bool getFlagAnswer(int bit, int flag)
        {
            switch (bit)
            {
                case 0:
                    if ((flag & 1) != 0) return true;
                    break;
                case 1:
                    if ((flag & 2) != 0) return true;
                    break;
                case 2:
                    if ((flag & 4) != 0) return true;
                    break;
                case 3:
                    if ((flag & 8) != 0) return true;
                    break;
                case 4:
                    if ((flag & 16) != 0) return true;
                    break;
                case 5:
                    if ((flag & 32) != 0) return true;
                    break;
                case 6:
                    if ((flag & 64) != 0) return true;
                    break;
                case 7:
                    if ((flag & 128) != 0) return true;
                    break;
                case 8:
                    if ((flag & 256) != 0) return true;
                    break;
                case 9:
                    if ((flag & 512) != 0) return true;
                    break;
            }
            return false;
        }


		/// <summary>
		/// Exporte en texte (csv)
		/// </summary>
		/// <returns>résultats</returns>
		public string exporte(int modeE,ref List<printIssue> pil,int esm)
		{
            // Builds the text export. modeE 0 and 1 write each question's own export once, 2
            // writes blocks day by day, and 3 writes question by question, then day by day. 4 and
            // 5 act like 2 and 3 but skip days without answers. esm 0 adds the period and device
            // header lines. pil, when not null, receives one printIssue per question-day written
            // in mode 3.
            DateTime dateTo1 = dateTo.AddDays(1);
            string txt = "";
			if (esm == 0)
			{
				txt = depuis() + "\r\n";
				txt += device() + "\r\n";
			}
            txt += "\r\n";
            bool all = false;
            // all records that empty days are to be hidden; subtracting 2 maps 4 to 2 and 5 to 3.
            if (modeE == 4 || modeE == 5)
            {
                modeE -= 2;
                all = true;
            }
			if (issues.Count > 0)
			{
				switch (modeE)
				{
					case 0: //tout
					case 1:
						for (int i = 0; i < issues.Count; i++)
						{
							txt += issues[i].exporte(modeE,esm);
							txt += "\r\n";
						}
						break;
					case 2: //jour par jour
							// retraiteFile overwrites the filter fields, so they are saved here
							// and restored after the loop.
							var iF = dateFrom;
							var iT = dateTo;
							var iM = mode;
							var iD = deviceID;
							var dtf1 = DateTime.Now;
							// Starts at today's midnight and steps back one day while the day is
							// not before dateFrom. For example, a dateFrom two days before today
							// at midnight gives three passes, and a dateFrom later than today's
							// midnight gives none.
							dtf1 = new DateTime(dtf1.Year, dtf1.Month, dtf1.Day);
							if (iF <= dtf1)
							{
								while (dtf1 >= iF)
								{
									// Each day is rebuilt from the kept lines in mode 5 over that
									// day's midnight-to-midnight span, so the question totals
									// reflect only that day.
									retraiteFile(dtf1, dtf1.AddDays(1), 5, iD, deviceName);
									bool ok = true;
									// With all set, the day is written only if at least one
									// question has a positive total.
									if (all)
									{
										ok = false;
										for (int i1 = 0; i1 < issues.Count; i1++)
										{
											if (issues[i1].total != null && issues[i1].total.total > 0)
											{
												ok = true;
												break;
											}
										}
									}
									if (ok)
									{
										var ic = new CultureInfo("fr-FR");
										txt += traduc7 + dtf1.ToString("dd/MM/yyyy", ic) + "\r\n"; //"Depuis le "
										for (int i = 0; i < issues.Count; i++)
										{
											txt += issues[i].exporte(modeE, esm);
											txt += "\r\n";
										}
										txt += "\r\n";
										txt += "\r\n";
									}
									dtf1 = dtf1.AddDays(-1);
								}
							}
						// Restores the caller's filters and the stats for the full range.
						retraiteFile(iF, iT, iM, iD,deviceName);
						break;
					case 3: //Question par Question
						var iF1 = dateFrom;
						var iT1 = dateTo;
						var iM1 = mode;
						var iD1 = deviceID;
						var dtf = DateTime.Now;
						dtf = new DateTime(dtf.Year, dtf.Month, dtf.Day);
						if (iF1 <= dtf)
						{
							// Every question gets its own day walk, so the kept lines are replayed
							// once per question per day.
							for (int i = 0; i < issues.Count; i++)
							{
								var dtf2 = dtf;
								txt += issues[i].prepareExporte(); 

								while (dtf2 >= iF1)
								{
									retraiteFile(dtf2, dtf2.AddDays(1), 5, iD1, deviceName);
									bool ok = true;
									if (all)
									{
										ok = false;
										// With all set, only this question's total decides whether
										// the day appears.
										if (issues[i].total != null && issues[i].total.total > 0)
										{
											ok = true;
										}
									}
									if (ok)
									{
										printIssue pi = new printIssue();
										txt += issues[i].exporte1(dtf2,ref pi);
										if (pil != null) pil.Add(pi);
									}
									dtf2 = dtf2.AddDays(-1);
								}
								txt += "\r\n";
							}
						}
						retraiteFile(iF1, iT1, iM1, iD1, deviceName);
						break;

				}
			}
			// These sections run whenever myPoll has sessions and myParams is non-empty, whatever
			// modeE was.
			if (myPoll != null && myPoll.sessions.Count >0 && myParams.Count > 0)
			{
				//Validation des questions seules avec paramètres, si il y en a
				for (int i = 0; i < myPoll.sessions.Count; i++)
				{
					session cs = myPoll.sessions[i];
					// A session with no answers gets a fixed early date, which keeps it out of the
					// range unless dateFrom is earlier still.
					DateTime d1 = new DateTime(1900, 1, 1);
					if (cs.statsList.Count > 0) d1 = cs.statsList[0].date;
					// dateTo1 is dateTo plus one day, so when dateTo is a midnight, a session
					// whose first answer falls at any time on that day still passes.
					if (d1 >= dateFrom && d1 <= dateTo1)
					{
						//toutes valides
						for (int i1 = 0; i1 < myParams.Count && i1 < cs.paramsList.Count; i1++)
						{
							// Parameter names and values pair by position; extra entries on either
							// side are dropped.
							txt += myParams[i1] + ": " + cs.paramsList[i1] + "\r\n";
						}
						for (int i1 = 0; i1 < issues.Count; i1++)
						{
							TVIssue iss = issues[i1];
							// Only the first answer whose question parses to this question's id is
							// written; the break below ends the search.
							for (int i2 = 0; i2 < cs.statsList.Count; i2++)
							{
								int id = 0;
								try
								{
									id = Int32.Parse(cs.statsList[i2].question);
								}
								catch { };
								if (id == iss.id)
								{
									stats ss = cs.statsList[i2];
									txt += "Question id " + id.ToString() + ": " + iss.name + "\r\n";
									int val = 0;
									try
									{
										val = Int32.Parse(ss.answer);
									}
									catch { };
									// Type 0 questions get a fixed English label chosen by the
									// scale size snumber (2 to 5 points, best first); for example,
									// snumber 3 with value 1 gives medium. Other types use the
									// question's own answer1 to answer10 text. Values without a
									// label add nothing.
									if (iss.type == 0)
									{
										switch (iss.snumber)
										{
											case 2:
												if (val == 0) txt += "\tgood";
												if (val == 1) txt += "\tbad";
												break;
											case 3:
												if (val == 0) txt += "\tgood";
												if (val == 1) txt += "\tmedium";
												if (val == 2) txt += "\tbad";
												break;
											case 4:
												if (val == 0) txt += "\tvery good";
												if (val == 1) txt += "\tgood";
												if (val == 2) txt += "\tbad";
												if (val == 3) txt += "\tvery bad";
												break;
											case 5:
												if (val == 0) txt += "\tvery good";
												if (val == 1) txt += "\tgood";
												if (val == 2) txt += "\tmedium";
												if (val == 3) txt += "\tbad";
												if (val == 4) txt += "\tvery bad";
												break;
										}
									} else
									{
										switch (val)
										{
											case 0:
												txt += iss.answer1;
												break;
											case 1:
												txt += iss.answer2;
												break;
											case 2:
												txt += iss.answer3;
												break;
											case 3:
												txt += iss.answer4;
												break;
											case 4:
												txt += iss.answer5;
												break;
											case 5:
												txt += iss.answer6;
												break;
											case 6:
												txt += iss.answer7;
												break;
											case 7:
												txt += iss.answer8;
												break;
											case 8:
												txt += iss.answer9;
												break;
											case 9:
												txt += iss.answer10;
												break;
										}
									}
									if (ss.comment != "")
									{
										txt += "\t comment: " + ss.comment;
									}
									txt += "\r\n";
									break;
								}
							}
						}
						txt += "\r\n";
					}
				}
				// The second pass writes a semicolon table: one header row taken from the first
				// qualifying session, then one row per session. Sessions here must also have a
				// non-empty paramsList.
				bool first = true;
				//Validation des questions seules avec paramètres, si il y en a
				for (int i = 0; i < myPoll.sessions.Count; i++)
				{
					session cs = myPoll.sessions[i];
					if (cs.statsList.Count > 0 && cs.paramsList != null && cs.paramsList.Count >0)
					{
						DateTime d1 = new DateTime(1900, 1, 1);
						d1 = cs.statsList[0].date;
						if (d1 >= dateFrom && d1 <= dateTo1)
						{
							if (first)
							{
								first = false;
								if (myParams.Count > 0) //affiche la ligne Id pour la notion de gurp
								{
									txt += "\r\n";
									for (int i1 = 0; i1 < issues.Count; i1++)
									{
										txt += issues[i1].id;
										// A question with a non-zero flagAnswer takes two columns,
										// its id and answer, matching the value and comment pair
										// written in each row.
										if (issues[i1].flagAnswer != 0) txt += ";answer";
										if (i1 < issues.Count - 1)
										{
											txt += ";";
										}
									}
									//ajout des parmètres
									for (int i1 = 0; i1 < myParams.Count; i1++)
									{
										txt += ";" + myParams[i1];
									}
									txt += "\r\n";
								}
							}
							//toutes valides
							for (int i1 = 0; i1 < issues.Count; i1++)
							{
								int issID = issues[i1].id;
								int ixs;
								for (ixs = 0; ixs < cs.statsList.Count; ixs++)
								{
									int id = 0;
									try
									{
										id = Int32.Parse(cs.statsList[ixs].question);
									}
									catch { };
									if (id == issID)
									{
										txt += cs.statsList[ixs].answer;
										if (issues[i1].flagAnswer == 0)
										{
											break;
										} else
										{
											// Flagged questions always add a comment column, which
											// is empty when there is no comment.
											if (cs.statsList[ixs].comment != "")
											{
												txt += ";" + cs.statsList[ixs].comment;
											}
											else
											{
												txt += ";";
											}
											break;
										}
									}
								}
								// ixs reaching the end of the list means this question has no
								// answer. -1 fills the value column, and flagged questions also
								// get an empty comment column so the columns stay aligned. For
								// example, ids 3 and 7 with 7 flagged and one parameter P give the
								// header 3;7;answer;P, and a session answering only 3 with 1 and
								// parameter value v gives 1;-1;;v.
								if (ixs>= cs.statsList.Count)
								{
									txt += "-1";
                                    if (issues[i1].flagAnswer != 0) txt += ";";
                                }
								if (i1 < issues.Count - 1)
								{
									txt += ";";
								}
							}
							//ajout des paramètres
							for (int i1 = 0; i1 < myParams.Count && i1 < cs.paramsList.Count; i1++)
							{
								txt += ";" + cs.paramsList[i1];
							}
							txt += "\r\n";
						}
					}
				}
			}
            return txt;
		}
	}
}
