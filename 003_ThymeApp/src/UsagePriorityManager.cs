/*
 * Ranks replies by how often the user has picked them, with a time decay, and persists that usage
 * table through Thyme.Saves. Records are keyed by a reply's title followed by its subText;
 * ReactionSelected bumps or creates a record, prunes the table and saves it on every pick, and
 * Reorder sorts a reply list by the resulting scores. usageDB is only assigned in LoadData, so it
 * depends on LoadPref in the constructor having run it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ThymeApp
{
	public class UsagePriorityManager : ISavable
	{
		private Dictionary<string, ReactionUsageRecord> usageDB;

		private int MAX_DAYS_BEFORE_DELETION = 10;
		private int MAX_DB_SIZE = 200;

		public UsagePriorityManager()
		{
			Thyme.Saves.LoadPref(this);
		}

		private int GetValue(RReply reply)
		{
			return GetValue(Key(reply));
		}

		private int GetValue(string key)
		{
			ReactionUsageRecord record;
			if (usageDB.TryGetValue(key, out record))
			{
				return HeuristicValue(record);
			}

			return 0;
		}

		private int HeuristicValue(ReactionUsageRecord record)
		{
			// Score is usageCount minus (hours since last use × 0.0001)³, floored at 0. Example:
			// 240 hours gives 0.024³ ≈ 0.0000138, so within the 10-day retention the score is
			// effectively the count.
			double value = (float)(DateTime.Now - record.LastUsageDate).TotalHours;
			value *= 0.0001;
			value = Math.Pow(value, 3);

			value = record.usageCount - value;

			return Utils.Clamp((int)value, 0, int.MaxValue);
		}

		private string Key(RReply reply)
		{
			return reply.title + reply.subText;
		}

		public SmartList<RReply> Reorder(SmartList<RReply> replies)
		{
			if (replies == null || replies.Count <= 0)
			{
				return replies;
			}

			SmartList<RReply> final = new SmartList<RReply>(replies.Count);
			foreach (RReply reply in replies)
			{
				// Ordering algorithm
				int insertIndex = -1;
				// Insertion sort: each reply goes before the first already placed reply with a
				// strictly lower score, so equal scores keep their input order.
				foreach (RReply foundReply in final)
				{
					if (GetValue(reply) > GetValue(foundReply))
					{
						insertIndex = final.IndexOf(foundReply);
						break;
					}
				}

				if (insertIndex >= 0)
				{
					final.Insert(insertIndex, reply);
				}
				else
				{
					final.Add(reply);
				}
			}

			return final;
		}

		public void ReactionSelected(RReply reply)
		{
			string key = Key(reply);

			ReactionUsageRecord record;
			if (usageDB.TryGetValue(key, out record))
			{
				// ReactionUsageRecord is a struct, so the incremented copy must be written back or
				// the dictionary would keep the old count.
				ReactionUsageRecord old = usageDB[key];
				old.AddUsage();
				usageDB[key] = old;
			}
			else
			{
				usageDB.Add(key, new ReactionUsageRecord(1));
			}

			CleanUpDB();

			Thyme.Saves.SavePref(this);
		}

		private void CleanUpDB()
		{
			//Delete entries older than MAX_DAYS_BEFORE_DELETION
			List<string> toDelete = new List<string>();
			// Keys are collected first because removing from a dictionary while enumerating it
			// throws.
			foreach (string key in usageDB.Keys)
			{
				if ((DateTime.Now - usageDB[key].LastUsageDate).TotalDays > MAX_DAYS_BEFORE_DELETION)
				{
					toDelete.Add(key);
				}
			}

			foreach (string key in toDelete)
			{
				usageDB.Remove(key);
			}

			//Cut less relevant entries to fit MAX_DB_SIZE
			int exceedingEntriesCount = usageDB.Keys.Count - MAX_DB_SIZE;
			// Each pass removes one lowest-scoring entry, ties going to the older last use; e.g.
			// 203 entries gives three passes, and a zero or negative excess skips the loop.
			for (int i = exceedingEntriesCount; i > 0; --i)
			{
				ReactionUsageRecord lowestRecord = new ReactionUsageRecord(int.MaxValue);
				string lowestRecordKey = null;
				lowestRecord.LastUsageDate = DateTime.MinValue;
				int lowestRecordValue = int.MaxValue;
				foreach (string key in usageDB.Keys)
				{
					ReactionUsageRecord record = usageDB[key];
					int recordValue = GetValue(key);
					if (recordValue < lowestRecordValue || (recordValue == lowestRecordValue && record.LastUsageDate < lowestRecord.LastUsageDate))
					{
						lowestRecord = record;
						lowestRecordKey = key;
						lowestRecordValue = recordValue;
					}
				}
				if (lowestRecordKey != null)
				{
					usageDB.Remove(lowestRecordKey);
				}
			}
		}

		private void ScreenTraceCurrentDB()
		{
		}

		#region ISavable
		public string GetFileName()
		{
			return "UsagePriorityManager";
		}

		public bool IsGlobal()
		{
			return false;
		}

		public bool IsSavedInClearText()
		{
			return false;
		}

		public SaveFile SaveData()
		{
			SaveFile save = new SaveFile();

			SaveFile.Write(save, "PriorityDB", usageDB);

			return save;
		}

		public void LoadData(SaveFile sf)
		{
			usageDB = SaveFile.Read(sf, "PriorityDB", new Dictionary<string, ReactionUsageRecord>());
		}
		#endregion
	}

	/// <summary>
	/// Values of this struct fill usageDB, which SaveData writes out as a whole.
	/// </summary>
	[Serializable]
	public struct ReactionUsageRecord
	{

		public int usageCount;
		public DateTime LastUsageDate;

		public ReactionUsageRecord(int startUsage)
		{
			usageCount = startUsage;
			LastUsageDate = DateTime.Now;
		}

		public void AddUsage()
		{
			usageCount++;
			LastUsageDate = DateTime.Now;
		}

		public override string ToString()
		{
			return usageCount + " | " + LastUsageDate.ToString();
		}
	}
}
