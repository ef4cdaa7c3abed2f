/*
 * Holds one survey question with up to ten answer texts, which is saved to and loaded from XML,
 * plus run-time statistics that turn event counts into percentages for text and
 * semicolon-separated exports. A type 0 question uses a fixed rating scale of snumber steps, and
 * only sizes 2 to 5 get labels. Any other type uses its own non-empty answer texts as the choices.
 * traiteStats fills the stat fields of total, and exporte and exporte1 read those fields through
 * mf, so it has to run before them for current percentages. prepareExporte writes the heading and
 * column names that each row from exporte1 follows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace QuaviZo.sources
{
	/// <summary>
	/// Root element of a question's XML form; fields without XmlIgnore are written and read by
	/// XmlSerializer, while stats, total and the two traduc fields are not persisted.
	/// </summary>
	[XmlRoot("TVIssue")]
	[System.Reflection.Obfuscation(Exclude = true)]
	public class TVIssue
	{
		public int id = 0;
		/// <summary>
		/// 0 selects the fixed rating scale whose size is snumber; any other value makes the
		/// non-empty answer1..answer10 texts the choices.
		/// </summary>
		public int type = 0;
		/// <summary>
		/// Number of choices, defaulting to 2; for type 1 traiteStats recomputes it from the
		/// answers, and for type 0 the reports label only 2 to 5.
		/// </summary>
		public int snumber = 2;
		public string name = "";
		/// <summary>
		/// An empty string marks a slot as unused; every method tests each slot on its own, so a
		/// gap such as answer3 empty with answer4 filled still shows answer4.
		/// </summary>
		public string answer1 = "";
		public string answer2 = "";
		public string answer3 = "";
		public string answer4 = "";
		public string answer5 = "";
		public string answer6 = "";
		public string answer7 = "";
		public string answer8 = "";
		public string answer9 = "";
		public string answer10 = "";
		[XmlIgnore]
		public List<TELREVEXStats> stats;
		[XmlIgnore]
		public TELREVEXStatsTotal total;
		[XmlIgnore]
		public string traduc5 = "";
		[XmlIgnore]
		public string traduc6 = "";

		public int flagAnswer = 0;
		/// <summary>
		/// Turns the counts in total into whole percentages. For type 1 it first rebuilds snumber
		/// as 2 plus the number of filled slots among answer3..answer10, and sets last to the
		/// highest filled slot. It returns early if answer1 or answer2 is empty, leaving earlier
		/// stat values in place.
		/// </summary>
		public void traiteStats()
		{
			int last = snumber;
			if (type == 1)
			{
				if (answer1 == "")
				{
					return;
				}
				if (answer2 == "")
				{
					return;
				}
				// snumber counts the filled slots while last tracks the highest one; they differ
				// when there are gaps, e.g. answer3 empty and answer4 filled gives snumber 3 but
				// last 4, so the percentages still cover slot 4.
				snumber = 2;
				last = 2;
				if (answer3 != "")
				{
					snumber++;
					last = 3;
				}
				if (answer4 != "")
				{
					snumber++;
					last = 4;
				}
				if (answer5 != "")
				{
					snumber++;
					last = 5;
				}
				if (answer6 != "")
				{
					snumber++;
					last = 6;
				}
				if (answer7 != "")
				{
					snumber++;
					last = 7;
				}
				if (answer8 != "")
				{
					snumber++;
					last = 8;
				}
				if (answer9 != "")
				{
					snumber++;
					last = 9;
				}
				if (answer10 != "")
				{
					snumber++;
					last = 10;
				}
			}
			// Without totals there is nothing to compute, and the stat fields are left as they
			// are.
			if (total == null)
			{
				return;
			}
			// Reset before the zero check so that an empty total leaves every percentage at 0
			// rather than holding old values.
			total.stat1 = 0;
			total.stat2 = 0;
			total.stat3 = 0;
			total.stat4 = 0;
			total.stat5 = 0;
			total.stat6 = 0;
			total.stat7 = 0;
			total.stat8 = 0;
			total.stat9 = 0;
			total.stat10 = 0;
			if (total.total == 0)
			{
				return;
			}
			double v;
			// For type 1 the highest filled answer picks the case, else snumber. Only values 2 to 10
			// compute anything; any other value leaves every stat at 0.
			switch (last)
			{
				// Each stat from 2 upward is the truncated percentage of its count, and stat1
				// takes whatever remains so the shown values add up to 100. Example: total 3 and
				// val2 1 give 33.33, truncated to 33, so stat1 becomes 67. val1 is never read.
				case 2:
					if (total != null && total.total != 0)
					{
						v = (double)(total.val2 * 100.0) / (double)total.total;
						total.stat2 = (int)v;
						total.stat1 = 100 - total.stat2;

					}
					break;
				case 3:
					if (total != null && total.total != 0)
					{
						v = (double)(total.val2 * 100.0) / (double)total.total;
						total.stat2 = (int)v;
						v = (double)(total.val3 * 100.0) / (double)total.total;
						total.stat3 = (int)v;
						total.stat1 = 100 - total.stat2 - total.stat3;
					}
					break;
				case 4:
					if (total != null && total.total != 0)
					{
						v = (double)(total.val2 * 100.0) / (double)total.total;
						total.stat2 = (int)v;
						v = (double)(total.val3 * 100.0) / (double)total.total;
						total.stat3 = (int)v;
						v = (double)(total.val4 * 100.0) / (double)total.total;
						total.stat4 = (int)v;
						total.stat1 = 100 - total.stat2 - total.stat3 - total.stat4;

					}
					break;
				case 5:
					if (total != null && total.total != 0)
					{
						v = (double)(total.val2 * 100.0) / (double)total.total;
						total.stat2 = (int)v;
						v = (double)(total.val3 * 100.0) / (double)total.total;
						total.stat3 = (int)v;
						v = (double)(total.val4 * 100.0) / (double)total.total;
						total.stat4 = (int)v;
						v = (double)(total.val5 * 100.0) / (double)total.total;
						total.stat5 = (int)v;
						total.stat1 = 100 - total.stat2 - total.stat3 - total.stat4 - total.stat5;
					}
					break;
				case 6:
					if (total != null && total.total != 0)
					{
						v = (double)(total.val2 * 100.0) / (double)total.total;
						total.stat2 = (int)v;
						v = (double)(total.val3 * 100.0) / (double)total.total;
						total.stat3 = (int)v;
						v = (double)(total.val4 * 100.0) / (double)total.total;
						total.stat4 = (int)v;
						v = (double)(total.val5 * 100.0) / (double)total.total;
						total.stat5 = (int)v;
						v = (double)(total.val6 * 100.0) / (double)total.total;
						total.stat6 = (int)v;
						total.stat1 = 100 - total.stat2 - total.stat3 - total.stat4 - total.stat5 - total.stat6;
					}
					break;
				case 7:
					if (total != null && total.total != 0)
					{
						v = (double)(total.val2 * 100.0) / (double)total.total;
						total.stat2 = (int)v;
						v = (double)(total.val3 * 100.0) / (double)total.total;
						total.stat3 = (int)v;
						v = (double)(total.val4 * 100.0) / (double)total.total;
						total.stat4 = (int)v;
						v = (double)(total.val5 * 100.0) / (double)total.total;
						total.stat5 = (int)v;
						v = (double)(total.val6 * 100.0) / (double)total.total;
						total.stat6 = (int)v;
						v = (double)(total.val7 * 100.0) / (double)total.total;
						total.stat7 = (int)v;
						total.stat1 = 100 - total.stat2 - total.stat3 - total.stat4 - total.stat5 - total.stat6 - total.stat7;
					}
					break;
				case 8:
					if (total != null && total.total != 0)
					{
						v = (double)(total.val2 * 100.0) / (double)total.total;
						total.stat2 = (int)v;
						v = (double)(total.val3 * 100.0) / (double)total.total;
						total.stat3 = (int)v;
						v = (double)(total.val4 * 100.0) / (double)total.total;
						total.stat4 = (int)v;
						v = (double)(total.val5 * 100.0) / (double)total.total;
						total.stat5 = (int)v;
						v = (double)(total.val6 * 100.0) / (double)total.total;
						total.stat6 = (int)v;
						v = (double)(total.val7 * 100.0) / (double)total.total;
						total.stat7 = (int)v;
						v = (double)(total.val8 * 100.0) / (double)total.total;
						total.stat8 = (int)v;
						total.stat1 = 100 - total.stat2 - total.stat3 - total.stat4 - total.stat5 - total.stat6 - total.stat7 - total.stat8;
					}
					break;
				case 9:
					if (total != null && total.total != 0)
					{
						v = (double)(total.val2 * 100.0) / (double)total.total;
						total.stat2 = (int)v;
						v = (double)(total.val3 * 100.0) / (double)total.total;
						total.stat3 = (int)v;
						v = (double)(total.val4 * 100.0) / (double)total.total;
						total.stat4 = (int)v;
						v = (double)(total.val5 * 100.0) / (double)total.total;
						total.stat5 = (int)v;
						v = (double)(total.val6 * 100.0) / (double)total.total;
						total.stat6 = (int)v;
						v = (double)(total.val7 * 100.0) / (double)total.total;
						total.stat7 = (int)v;
						v = (double)(total.val8 * 100.0) / (double)total.total;
						total.stat8 = (int)v;
						v = (double)(total.val9 * 100.0) / (double)total.total;
						total.stat9 = (int)v;
						total.stat1 = 100 - total.stat2 - total.stat3 - total.stat4 - total.stat5 - total.stat6 - total.stat7 - total.stat8 - total.stat9;

					}
					break;
				case 10:
					if (total != null && total.total != 0)
					{
						v = (double)(total.val2 * 100.0) / (double)total.total;
						total.stat2 = (int)v;
						v = (double)(total.val3 * 100.0) / (double)total.total;
						total.stat3 = (int)v;
						v = (double)(total.val4 * 100.0) / (double)total.total;
						total.stat4 = (int)v;
						v = (double)(total.val5 * 100.0) / (double)total.total;
						total.stat5 = (int)v;
						v = (double)(total.val6 * 100.0) / (double)total.total;
						total.stat6 = (int)v;
						v = (double)(total.val7 * 100.0) / (double)total.total;
						total.stat7 = (int)v;
						v = (double)(total.val8 * 100.0) / (double)total.total;
						total.stat8 = (int)v;
						v = (double)(total.val9 * 100.0) / (double)total.total;
						total.stat9 = (int)v;
						v = (double)(total.val10 * 100.0) / (double)total.total;
						total.stat10 = (int)v;

						total.stat1 = 100 - total.stat2 - total.stat3 - total.stat4 - total.stat5 - total.stat6 - total.stat7 - total.stat8 - total.stat9 - total.stat10;

					}
					break;
			}
		}

		/// <summary>
		/// Pads a percentage to three characters so columns line up: 100 stays "100", 7 becomes "
		/// 7" and 45 becomes " 45". The parameter hides the total field inside this method.
		/// </summary>
		public string mf(int total)
		{
			string res = "";
			if (total == 100)
			{
				res = "100";
			}
			else if (total < 10)
			{
				res = "  " + total.ToString();
			}
			else
			{
				res = " " + total.ToString();
			}
			return res;
		}
		/// <summary>
		/// Tells whether record s counted an answer for choice q by testing its matching val field
		/// for nonzero; q outside 1 to 10 gives false, and s must not be null.
		/// </summary>
		public bool bonneQuestion(int q, TELREVEXStats s)
		{
			switch (q)
			{
				case 1:
					if (s.val1 != 0) return true;
					break;
				case 2:
					if (s.val2 != 0) return true;
					break;
				case 3:
					if (s.val3 != 0) return true;
					break;
				case 4:
					if (s.val4 != 0) return true;
					break;
				case 5:
					if (s.val5 != 0) return true;
					break;
				case 6:
					if (s.val6 != 0) return true;
					break;
				case 7:
					if (s.val7 != 0) return true;
					break;
				case 8:
					if (s.val8 != 0) return true;
					break;
				case 9:
					if (s.val9 != 0) return true;
					break;
				case 10:
					if (s.val10 != 0) return true;
					break;
			}
			return false;
		}
		/// <summary>
		/// Appends to res an "answers:" block listing the distinct free-text answers of the records
		/// that chose question, with a repeat count when a text occurs more than once; res comes
		/// back unchanged when stats is empty or no record matches.
		/// </summary>
		public string chercheAnswers(string res, int question)
		{
			string r = res;
			if (this.stats != null && this.stats.Count > 0)
			{
				// The first pass only decides whether the header is needed, so no empty "answers:"
				// line is ever written.
				bool bres = false;
				int i, f = 0;
				for (i = 0; i < this.stats.Count; i++)
				{
					if (bonneQuestion(question, this.stats[i]) && this.stats[i].answer != "")
					{
						bres = true;
						break;
					}
				}
				if (bres)
				{
					List<statAnswer> ans = new List<statAnswer>();
					for (i = 0; i < this.stats.Count; i++)
					{
						if (bonneQuestion(question, this.stats[i]) && this.stats[i].answer != "")
						{
							// Linear search for an identical text; if the loop ends without break,
							// f equals ans.Count and a new entry with count 1 is added. Example:
							// answers "a", "b", "a" give a with 2 and b with 1.
							for (f = 0; f < ans.Count; f++)
							{
								if (this.stats[i].answer == ans[f].ans)
								{
									ans[f].fois++;
									break;
								}
							}
							if (f >= ans.Count)
							{
								
								statAnswer s = new statAnswer();
								s.ans = this.stats[i].answer;
								s.fois = 1;
								ans.Add(s);
							}
						}
					}
					// The order comes from statAnswer's own comparison.
					ans.Sort();
					r += "\t\tanswers:\r\n";
					for (i = 0; i < ans.Count; i++)
					{
						if (ans[i].fois > 1)
						{
							r += "\t\t" + ans[i].ans + " (" + ans[i].fois.ToString() + " times)\r\n";
						}
						else
						{
							r += "\t\t" + ans[i].ans + "\r\n";
						}
					}
				}
			}
			return r;
		}
		/// <summary>
		/// Builds the plain-text report for one question: a heading, one line per choice with its
		/// padded percentage, the event count and, when mode is 1, the original text of every
		/// record. esm only picks the language of the event-count line.
		/// </summary>
		public string exporte(int mode,int esm)
		{
			string r1 = "";
			string r2 = "";
			string r3 = "";
			string r4 = "";
			string r5 = "";
			string r6 = "";
			string r7 = "";
			string r8 = "";
			string r9 = "";
			string r10 = "";
			// With no totals every percentage cell stays empty, so each choice line starts with "%
			// " alone.
			if (total != null)
			{
				r1 = mf(total.stat1);
				r2 = mf(total.stat2);
				r3 = mf(total.stat3);
				r4 = mf(total.stat4);
				r5 = mf(total.stat5);
				r6 = mf(total.stat6);
				r7 = mf(total.stat7);
				r8 = mf(total.stat8);
				r9 = mf(total.stat9);
				r10 = mf(total.stat10);
			}
			string s = "Question "+this.id.ToString()+": " + this.name + "\r\n";
			if (type == 0)
			{
				// Only sizes 2 to 5 have labels; any other size adds no choice lines.
				switch (snumber)
				{
					case 2:

						s += r1 + "% \t" + "good/yes" + "\r\n";
						s += r2 + "% \t" + "bad/no" + "\r\n";
						break;
					case 3:
						s += r1 + "% \t" + "good" + "\r\n";
						s += r2 + "% \t" + "medium" + "\r\n";
						s += r3 + "% \t" + "bad" + "\r\n";
						break;
					case 4:
						s += r1 + "% \t" + "very good" + "\r\n";
						s += r2 + "% \t" + "good" + "\r\n";
						s += r3 + "% \t" + "bad" + "\r\n";
						s += r4 + "% \t" + "very bad" + "\r\n";
						break;
					case 5:
						s += r1 + "% \t" + "very good" + "\r\n";
						s += r2 + "% \t" + "good" + "\r\n";
						s += r3 + "% \t" + "medium" + "\r\n";
						s += r4 + "% \t" + "bad" + "\r\n";
						s += r5 + "% \t" + "very bad" + "\r\n";
						break;
				}
			}
			else
			{
				// Each filled slot is followed by the free answers given for it.
				if (answer1 != "")
				{
					s += r1 + "% \t" + answer1 + "\r\n";
					s = chercheAnswers(s, 1);
				}
				if (answer2 != "")
				{
					s += r2 + "% \t" + answer2 + "\r\n";
					s = chercheAnswers(s, 2);
				}
				if (answer3 != "")
				{
					s += r3 + "% \t" + answer3 + "\r\n";
					s = chercheAnswers(s, 3);
				}
				if (answer4 != "")
				{
					s += r4 + "% \t" + answer4 + "\r\n";
					s=chercheAnswers(s,4);
				}
				if (answer5 != "")
				{
					s += r5 + "% \t" + answer5 + "\r\n";
					s = chercheAnswers(s, 5);
				}
				if (answer6 != "")
				{
					s += r6 + "% \t" + answer6 + "\r\n";
					s = chercheAnswers(s, 6);
				}
				if (answer7 != "")
				{
					s += r7 + "% \t" + answer7 + "\r\n";
					s = chercheAnswers(s, 7);
				}
				if (answer8 != "")
				{
					s += r8 + "% \t" + answer8 + "\r\n";
					s = chercheAnswers(s, 8);
				}
				if (answer9 != "")
				{
					s += r9 + "% \t" + answer9 + "\r\n";
					s = chercheAnswers(s, 9);
				}
				if (answer10 != "")
				{
					s += r10 + "% \t" + answer10 + "\r\n";
					s = chercheAnswers(s, 10);
				}
			}
			if (esm == 0)
			{
				if (total != null)
				{
					s += "Nbre d'événements=" + total.total.ToString() + "\r\n";
				}
				else
				{
					s += "No event\r\n";
				}
			}
			else
			{
				if (total != null)
				{
					s += "Events number=" + total.total.ToString() + "\r\n";
				}
				else
				{
					s += "No Event\r\n";
				}
			}
			if(mode == 1 && this.stats != null && this.stats.Count>0)
			{
				s += "\r\n";
				s += "Datas\r\n";
				for (int i = 0; i < this.stats.Count; i++)
				{

					s += this.stats[i].original + "\r\n";
				}
			}
			return s;
		}

		/// <summary>
		/// Writes the heading of a semicolon-separated export: the question line, then for types
		/// other than 0 a legend mapping R1..R10 to answer texts, then the column-name line. Rows
		/// from exporte1 follow the same column order, with one column per filled slot or scale
		/// step.
		/// </summary>
		public string prepareExporte()
		{
			string s = "Question " + this.id.ToString() + ": " + this.name + "\r\n";
			if (type == 0)
			{
				s += "date;events number";
				switch (snumber)
				{
					case 2:

						s += ";good/yes";
						s += ";bad/no" + "\r\n";
						break;
					case 3:
						s += ";good";
						s += ";medium";
						s += ";bad" + "\r\n";
						break;
					case 4:
						s += ";very good";
						s += ";good";
						s += ";bad";
						s += ";very bad" + "\r\n";
						break;
					case 5:
						s += ";very good";
						s += ";good";
						s += ";medium";
						s += ";bad";
						s += ";very bad" + "\r\n";
						break;
				}
			}
			else
			{
				if (answer1 != "")
				{
					s += "R1"+":"+answer1 + "\r\n";
				}
				if (answer2 != "")
				{
					s += "R2" + ":" + answer2 + "\r\n";
				}
				if (answer3 != "")
				{
					s += "R3" + ":" + answer3 + "\r\n";
				}
				if (answer4 != "")
				{
					s += "R4" + ":" + answer4 + "\r\n";
				}
				if (answer5 != "")
				{
					s += "R5" + ":" + answer5 + "\r\n";
				}
				if (answer6 != "")
				{
					s += "R6" + ":" + answer6 + "\r\n";
				}
				if (answer7 != "")
				{
					s += "R7" + ":" + answer7 + "\r\n";
				}
				if (answer8 != "")
				{
					s += "R8" + ":" + answer8 + "\r\n";
				}
				if (answer9 != "")
				{
					s += "R9" + ":" + answer9 + "\r\n";
				}
				if (answer10 != "")
				{
					s += "R10" + ":" + answer10 + "\r\n";
				}
				s += "date;events number";
				if (answer1 != "")s += ";R1";
				if (answer2 != "")s += ";R2";
				if (answer3 != "")s += ";R3";
				if (answer4 != "")s += ";R4";
				if (answer5 != "")s += ";R5";
				if (answer6 != "")s += ";R6";
				if (answer7 != "")s += ";R7";
				if (answer8 != "")s += ";R8";
				if (answer9 != "")s += ";R9";
				if (answer10 != "")s += ";R10";
				s += "\r\n";
			}
			return s;
		}
		/// <summary>
		/// Produces one semicolon-separated row for dt in the column order of prepareExporte, and
		/// copies the date, event count and ten percentages into pi. When total is null, the row
		/// shows 0 events and empty percentage cells, and pi keeps its earlier count and totals.
		/// </summary>
		public string exporte1(DateTime dt, ref printIssue pi)
		{
			string r1 = "";
			string r2 = "";
			string r3 = "";
			string r4 = "";
			string r5 = "";
			string r6 = "";
			string r7 = "";
			string r8 = "";
			string r9 = "";
			string r10 = "";
			if (total != null)
			{
				r1 = mf(total.stat1);
				r2 = mf(total.stat2);
				r3 = mf(total.stat3);
				r4 = mf(total.stat4);
				r5 = mf(total.stat5);
				r6 = mf(total.stat6);
				r7 = mf(total.stat7);
				r8 = mf(total.stat8);
				r9 = mf(total.stat9);
				r10 = mf(total.stat10);
			}


			pi.dt = dt;
			
			// The fixed pattern gives a two-digit day and month and a four-digit year, using the
			// French culture's separator whatever the machine's culture is.
			var frenchCulture = new System.Globalization.CultureInfo("fr-FR");
			string frenchDate = dt.ToString("dd/MM/yyyy", frenchCulture);
			
			string s = frenchDate;
			if (total != null)
			{
				pi.nbreEvent = total.total;
				s += ";" + total.total.ToString();
				pi.total1 = total.stat1;
				pi.total2 = total.stat2;
				pi.total3 = total.stat3;
				pi.total4 = total.stat4;
				pi.total5 = total.stat5;
				pi.total6 = total.stat6;
				pi.total7 = total.stat7;
				pi.total8 = total.stat8;
				pi.total9 = total.stat9;
				pi.total10 = total.stat10;
			}
			else
			{
				s += ";0";
			}
			if (type == 0)
			{
				switch (snumber)
				{
					case 2:

						// Cells keep mf's padding, so 7 percent is written as "  7%".
						s += ";" + r1 + "%";
						s += ";" + r2 + "%";
						break;
					case 3:
						s += ";" + r1 + "%";
						s += ";" + r2 + "%";
						s += ";" + r3 + "%";
						break;
					case 4:
						s += ";" + r1 + "%";
						s += ";" + r2 + "%";
						s += ";" + r3 + "%";
						s += ";" + r4 + "%";
						break;
					case 5:
						s += ";" + r1 + "%";
						s += ";" + r2 + "%";
						s += ";" + r3 + "%";
						s += ";" + r4 + "%";
						s += ";" + r5 + "%";
						break;
				}
			}
			else
			{
				if (answer1 != "")
				{
					s += ";" + r1 + "%";
				}
				if (answer2 != "")
				{
					s += ";" + r2 + "%";
				}
				if (answer3 != "")
				{
					s += ";" + r3 + "%";
				}
				if (answer4 != "")
				{
					s += ";" + r4 + "%";
				}
				if (answer5 != "")
				{
					s += ";" + r5 + "%";
				}
				if (answer6 != "")
				{
					s += ";" + r6 + "%";
				}
				if (answer7 != "")
				{
					s += ";" + r7 + "%";
				}
				if (answer8 != "")
				{
					s += ";" + r8 + "%";
				}
				if (answer9 != "")
				{
					s += ";" + r9 + "%";
				}
				if (answer10 != "")
				{
					s += ";" + r10 + "%";
				}
			}
			s += "\r\n";
			return s;
		}

		/// <summary>
		/// Copies the question definition only: id, type, snumber, name and the ten answers. stats,
		/// total, traduc5, traduc6 and flagAnswer stay at their defaults on the copy.
		/// </summary>
		public TVIssue copie()
		{
			TVIssue r = new TVIssue();
			r.id = this.id;
			r.type=this.type;
			r.snumber=this.snumber;
			r.name = this.name;
			r.answer1 = this.answer1;
			r.answer2 = this.answer2;
			r.answer3 = this.answer3;
			r.answer4 = this.answer4;
			r.answer5 = this.answer5;
			r.answer6 = this.answer6;
			r.answer7 = this.answer7;
			r.answer8 = this.answer8;
			r.answer9 = this.answer9;
			r.answer10 = this.answer10;
			return r;

		}
	}
}
