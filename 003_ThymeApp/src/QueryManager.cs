/*
 * Debounces search input before handing it to Thyme.Instance.PerformScheduledQuery, and keeps two
 * capped histories: navigation steps to go back through and past queries to recall.
 * ScheduleNextQuery stores the pending query and either runs it at once or starts a
 * DispatcherTimer whose ticks count remainingTime down. History entries pair a query with the hash
 * of the item hovered at that moment, and replaying one sets SaveHistory false before passing it
 * to SetSearch. requestSaveHistory is a one-shot flag: it makes the next query change record the
 * outgoing query, and every history insert clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;

namespace ThymeApp
{
	public class QueryManager
	{
		private const int MaxHistoryItems = 100;

		/// <summary>
		/// IsSearching is simply whether the countdown timer is running; setting it starts or stops
		/// the countdown.
		/// </summary>
		public bool IsSearching { get { return lockTimer.IsEnabled; } set { lockTimer.IsEnabled = value; } }
		public ThymeQuery ScheduledQuery { get; private set; }
		public SmartList<RReply> CachedReplies { get; set; } = new SmartList<RReply>(50);

		private List<HistoryItem> navigationHistory = new List<HistoryItem>();
		private List<HistoryItem> queriesHistory = new List<HistoryItem>();

		private DispatcherTimer lockTimer;
		const int timerInterval = 5;
		double remainingTime = 0;
		private int queriesHistoryCurrentPosition = -1;
		public bool requestSaveHistory;

		public QueryManager()
		{
			ScheduledQuery = new ThymeQuery("", "");

			lockTimer = new DispatcherTimer();
			// One TimeSpan tick is 100 nanoseconds, so this interval is 5 ticks, and remainingTime
			// is counted in the same units.
			lockTimer.Interval = new TimeSpan(timerInterval);
			lockTimer.Tick += OnTimerTick;
		}

		private void OnTimerTick(Object sender, EventArgs e)
		{
			// Example: a plain query sets remainingTime to 5, so the first tick brings it to 0 and
			// runs the query; a time-consuming one sets 50 and runs on the tenth tick.
			remainingTime -= lockTimer.Interval.Ticks;
			// do something when time is over
			if (remainingTime <= 0)
			{
				Thyme.Instance.PerformScheduledQuery();
			}
		}

		public void ScheduleNextQuery(ThymeQuery query)
		{
			// Focus queries, incoming or replacing a pending one, skip the delay entirely and stop
			// any running countdown.
			if (query.IsAFocusQuery || ScheduledQuery.IsAFocusQuery)
			{
				lockTimer.IsEnabled = false;

				if (requestSaveHistory)
				{
					AddNavigationHistory(ScheduledQuery);
				}
				ScheduledQuery = query;

				Thyme.Instance.PerformScheduledQuery();
				return;
			}


			// Only trailing whitespace is trimmed before comparing with the pending text, so
			// adding a trailing space does not reschedule; an unchanged text leaves the pending
			// query and timer alone.
			string queryToSearch = query.TextToSearch;
			if (queryToSearch != null)
			{
				queryToSearch = queryToSearch.TrimEnd();
			}

			//if queryToSearch is different from ScheduledQuery
			if (ScheduledQuery.TextToSearch != queryToSearch)
			{
				if (requestSaveHistory)
				{
					AddNavigationHistory(ScheduledQuery);
				}
				ScheduledQuery = query;

				remainingTime = timerInterval;
				//if any reaction with trigger "queryToSearch" is in Thyme.Reactions and is in TimeConsuming state, increase alarm time to 50
				RTrigger foundTrigger = null;
				foreach (ReactionBase reactionBase in Thyme.Reactions)
				{
					if (reactionBase.IsTimeConsuming && reactionBase.AnyTrigger(queryToSearch, out foundTrigger, false))
					{
						remainingTime = timerInterval*10;
                        break;
					}
				}

				//if delay is zero, perform search instantly
				if (remainingTime <= 0)
				{
					Thyme.Instance.PerformScheduledQuery();
				}
				else if (!lockTimer.IsEnabled)
				{
					lockTimer.IsEnabled = true;
				}
			}
		}

		public void RequestHistorySave()
		{
			requestSaveHistory = true;
		}

		public void ResetQueriesHistoryPosition()
		{
			queriesHistoryCurrentPosition = queriesHistory.Count - 1;
		}

		public void ClearNavigationHistory()
		{
			navigationHistory.Clear();
		}

		public void AddNavigationHistory(ThymeQuery query)
		{
			AddItemToHistory(ref navigationHistory, query);
		}

		public void AddQueriesHistory(ThymeQuery query)
		{
			AddItemToHistory(ref queriesHistory, query);
		}

		private void AddItemToHistory(ref List<HistoryItem> history, ThymeQuery query)
		{
			if (history.Count >= MaxHistoryItems)
			{
				// Example: at 100 items this removes one, leaving 99 before the new item is added,
				// so a history never exceeds MaxHistoryItems.
				history.RemoveRange(0, (history.Count - MaxHistoryItems) + 1);
			}

			requestSaveHistory = false;

			foreach (HistoryItem historyItem in history)
			{
				// An equivalent earlier entry is dropped so the query moves to the end instead of
				// appearing twice; the break is required because the list is being enumerated.
				if (historyItem.query.IsEquivalentTo(query))
				{
					history.Remove(historyItem);
					break;
				}
			}

			history.Add(new HistoryItem(query, Thyme.UI.CurrentItemReply.GetHashCode()));
			// Adding to either history resets the recall position to the last query entry.
			ResetQueriesHistoryPosition();
		}

		public void BackNavigationHistory()
		{
			if (navigationHistory.Count > 0)
			{
				HistoryItem historyItem = navigationHistory.Last();
				navigationHistory.Remove(historyItem);
				Thyme.UI.RequestItemCursorPositionOnNextUpdate(historyItem.lastHoveredItemHash);

				historyItem.query.SaveHistory = false;
				Thyme.Instance.SetSearch(historyItem.query);
			}
		}

		public void BackQueriesHistory()
		{
			HistoryItem foundHistoryItem = null;
			// If the most recent query is the same as the current one
			// but with slightly difference (ex: "ok" and "okok")
			// then skip it
			while (foundHistoryItem == null && queriesHistoryCurrentPosition >= 0)
			{
				// Walks backwards from the current position, skipping entries equivalent to the
				// pending query; the position stays on the entry found, and if it reaches -1
				// nothing is replayed.
				HistoryItem historyItem = queriesHistory[queriesHistoryCurrentPosition];
				if (historyItem.query.IsEquivalentTo(ScheduledQuery))
				{
					queriesHistoryCurrentPosition--;
				}
				else {
					foundHistoryItem = historyItem;
				}
			}

			if (foundHistoryItem != null)
			{
				HistoryItem historyItem = queriesHistory[queriesHistoryCurrentPosition];
				historyItem.query.SaveHistory = false;
				Thyme.Instance.SetSearch(historyItem.query);
			}
		}
	}

	internal class HistoryItem
	{
		public ThymeQuery query;
		public int lastHoveredItemHash;

		public HistoryItem(ThymeQuery query, int lastHoveredItemHash)
		{
			this.query = query;
			this.lastHoveredItemHash = lastHoveredItemHash;
		}
	}
}
