/*
 * Builds an in-memory index that maps space-separated keyword phrases to entries for app pages,
 * sections, settings and actions, and answers text queries by scoring every phrase against the
 * query. The singleton's constructor starts a background task that fills the index. Search first
 * rejects short queries, then makes sure the index is built: it waits up to one second for the
 * background task, and otherwise builds inline under _indexLock. It then lower-cases and trims the
 * query and checks a result cache keyed by query and limit. On a miss it scores and ranks the
 * index entries and caches a copy of the ranked list. Three caches share one lock, and each is
 * emptied in full once it reaches its limit; InvalidateIndex clears the index and every cache,
 * then starts a new background build.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace ThymeApp.Services
{
    /// <summary>
    /// Service responsible for managing and executing search functionality across the Thyme application.
    /// Provides indexed search with caching for optimal performance.
    /// </summary>
    public class SearchService
    {
        #region Singleton
        /// <summary>
        /// Lazy&lt;T&gt; with its default thread-safety mode creates a single SearchService even
        /// when first accesses race. Creating it also starts the background index build, so the
        /// first read of Instance costs no more than queuing that task.
        /// </summary>
        private static readonly Lazy<SearchService> _instance = new Lazy<SearchService>(() => new SearchService());
        public static SearchService Instance => _instance.Value;
        #endregion

        #region Private Fields
        /// <summary>
        /// The key is the keyword phrase that gets scored, not an item title. Every item registered
        /// under the same phrase shares one list and therefore one score. AddToIndex fills it
        /// during builds, and InvalidateIndex or a rebuild empties it.
        /// </summary>
        private Dictionary<string, List<SearchResultItem>> _searchIndex;
        /// <summary>
        /// Set to true only after every index builder has finished without throwing.
        /// BuildSearchIndex and EnsureIndexBuilt read it without the lock as a fast path, then
        /// check it again under _indexLock.
        /// </summary>
        private bool _isIndexBuilt = false;
        /// <summary>
        /// Set only around the inline build in EnsureIndexBuilt; the background task never changes
        /// it. It therefore marks an inline build in progress, and EnsureIndexBuilt checks it
        /// before starting another.
        /// </summary>
        private bool _isIndexBuilding = false;
        /// <summary>
        /// Holds the most recent background build. Each StartBackgroundIndexBuilding call replaces
        /// it, and WaitForIndexBuilding and GetIndexStatus both look at it.
        /// </summary>
        private Task _indexBuildingTask;
        /// <summary>
        /// Guards the double-checked build in BuildSearchIndex and EnsureIndexBuilt and the reset
        /// in InvalidateIndex. The background build holds it for the whole build.
        /// </summary>
        private readonly object _indexLock = new object();

        // Multi-level caching system for optimal performance
        private readonly Dictionary<string, string[]> _wordSplitCache = new Dictionary<string, string[]>();
        /// <summary>
        /// The key is the raw query text, so "Calc" and " calc" get separate entries even though
        /// both normalize to "calc".
        /// </summary>
        private readonly Dictionary<string, string> _normalizedQueryCache = new Dictionary<string, string>();
        /// <summary>
        /// Keys have the form "normalizedQuery|maxResults", for example "calc|15". Values are
        /// copies of the ranked lists, so a caller that changes a returned list does not change the
        /// cache.
        /// </summary>
        private readonly Dictionary<string, List<SearchResultItem>> _searchResultCache = new Dictionary<string, List<SearchResultItem>>();
        /// <summary>
        /// One lock covers all three dictionaries, because plain Dictionary instances must not be
        /// read and written at once. Scoring takes this lock for the word split of every index
        /// phrase it scores.
        /// </summary>
        private readonly object _cachelock = new object();

        // Cache size limits to prevent unbounded memory growth
        private const int MaxCacheSize = 50;
        /// <summary>
        /// Reaching a limit empties that cache completely rather than evicting one entry. For
        /// example, the 26th distinct keyword phrase clears all 25 stored splits before it is
        /// added. MaxCacheSize applies to the result cache, and the two 25-entry limits apply to
        /// the word-split and normalized-query caches.
        /// </summary>
        private const int MaxWordSplitCacheSize = 25;
        private const int MaxQueryCacheSize = 25;
        #endregion

        #region Constructor
        /// <summary>
        /// Private, so the Lazy field is the only way to create an instance.
        /// </summary>
        private SearchService()
        {
            // The dictionary is created before the background task starts, so the task never sees
            // a null index.
            _searchIndex = new Dictionary<string, List<SearchResultItem>>();

            // Start background index building
            StartBackgroundIndexBuilding();
        }

        /// <summary>
        /// Start building the search index in the background
        /// </summary>
        private void StartBackgroundIndexBuilding()
        {
            // Task.Run queues the build on the thread pool, so the constructor returns at once.
            // The body swallows every exception; a failed build leaves _isIndexBuilt false, and
            // EnsureIndexBuilt then tries again inline on the next search.
            _indexBuildingTask = Task.Run(() =>
            {
                try
                {
                    var stopwatch = Stopwatch.StartNew();
                    // This goes through the double-checked BuildSearchIndex, so it does nothing if
                    // another thread has already finished a build.
                    BuildSearchIndex();
                    stopwatch.Stop();
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Wait for background index building to complete (with timeout)
        /// </summary>
        /// <param name="timeoutMs">Maximum time to wait in milliseconds</param>
        /// <returns>True if index is ready, false if timeout occurred</returns>
        private bool WaitForIndexBuilding(int timeoutMs = 5000)
        {
            try
            {
                // A null task means no build was started, and a completed task means there is
                // nothing to wait for. In both cases the method returns true even if that build
                // failed, which is why EnsureIndexBuilt also checks _isIndexBuilt.
                if (_indexBuildingTask != null && !_indexBuildingTask.IsCompleted)
                {
                    // Task.Wait(int) returns false when the timeout passes first. If the task
                    // faulted, Wait throws an AggregateException, which the catch below turns into
                    // false.
                    return _indexBuildingTask.Wait(timeoutMs);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

        #region Public Search Methods
        /// <summary>
        /// Search for ranked items based on query with optimized indexing and caching
        /// </summary>
        /// <param name="query">Search query</param>
        /// <param name="maxResults">Maximum number of results to return (default: 15)</param>
        /// <returns>List of relevant search results</returns>
        public List<SearchResultItem> Search(string query, int maxResults = 15)
        {
            // Null, empty and whitespace-only queries are rejected, and so is anything shorter
            // than two characters, with length counted before trimming. For example " a" passes
            // with length 2, but it becomes "a" after normalization.
            if (!IsValidQuery(query))
                return new List<SearchResultItem>();

            // This can block the caller for up to one second while the background build runs, and
            // then for the length of an inline build.
            EnsureIndexBuilt();
            // Normalization runs only after validation, so the normalized-query cache never holds
            // rejected input.
            string normalizedQuery = GetNormalizedQuery(query);

            // Try to get cached results first
            // Results are truncated to maxResults, so the cache is keyed by both query and limit.
            string cacheKey = normalizedQuery + "|" + maxResults;
            // A hit returns a new list built from the cached one. The caller gets results without
            // any scoring, and changing that list does not change the cache.
            var cachedResults = TryGetCachedResults(cacheKey, maxResults);
            if (cachedResults != null)
            {
                return cachedResults;
            }

            // If scoring, ranking or caching throws, the caller gets an empty list and nothing is
            // cached for this key, so the next identical query scores again.
            try
            {
                // Perform search operation
                var results = PerformSearchOperation(normalizedQuery, maxResults);

                // Cache the results
                CacheSearchResults(cacheKey, results);

                return results;
            }
            catch (Exception)
            {
                return new List<SearchResultItem>();
            }
        }

        /// <summary>
        /// Check if the search query is valid
        /// </summary>
        private bool IsValidQuery(string query)
        {
            // For example "a" and "   " are rejected, while "ab" is accepted.
            return !string.IsNullOrWhiteSpace(query) && query.Length >= 2;
        }

        /// <summary>
        /// Try to get cached search results
        /// </summary>
        private List<SearchResultItem> TryGetCachedResults(string cacheKey, int maxResults)
        {
            // Lookups take the same lock as writes, because CacheSearchResults or ClearCaches may
            // run at the same time on another thread.
            lock (_cachelock)
            {
                if (_searchResultCache.TryGetValue(cacheKey, out var cachedResults))
                {
                    // Take followed by ToList builds a fresh list on every hit. The cached copy is
                    // never handed out directly.
                    return cachedResults.Take(maxResults).ToList();
                }
            }
            return null;
        }

        /// <summary>
        /// Perform the actual search operation against the index
        /// </summary>
        private List<SearchResultItem> PerformSearchOperation(string normalizedQuery, int maxResults)
        {
            // Each item is paired with the score of the phrase it was filed under, so every item
            // in one phrase's list gets the same score.
            var scoredResults = new List<(SearchResultItem result, int score)>();
            // Counts items added with a score of at least 75 over the whole scan, not per phrase.
            var highScoreCount = 0;

            // Enumeration follows the dictionary's internal layout, so it decides which phrases
            // are reached before an early stop and the order of equal-score, equal-type items.
            foreach (var kvp in _searchIndex)
            {
                var keywords = kvp.Key;
                var results = kvp.Value;

                // The score depends only on the phrase and the query, so it is computed once per
                // phrase rather than once per item.
                int score = CalculateRelevanceScoreOptimized(keywords, normalizedQuery);
                if (score > 0)
                {
                    foreach (var result in results)
                    {
                        scoredResults.Add((result, score));

                        // Checked after every item added, so a phrase with many items can end the
                        // scan partway through its own list.
                        if (ShouldTerminateEarly(score, ref highScoreCount, maxResults))
                        {
                            // Ranking then sees only the items collected so far. Phrases not yet
                            // visited are not considered.
                            return RankAndLimitResults(scoredResults, maxResults);
                        }
                    }
                }
            }

            return RankAndLimitResults(scoredResults, maxResults);
        }

        /// <summary>
        /// Check if search should terminate early for optimization
        /// </summary>
        private bool ShouldTerminateEarly(int score, ref int highScoreCount, int maxResults)
        {
            // 75 is the lowest score a phrase gets when it contains the query, so every containing
            // phrase counts as a high score. Phrases that only match through fuzzy points (20 at
            // most) never count.
            if (score >= 75)
            {
                highScoreCount++;
                // With the default maxResults of 15, the scan stops after 30 high-scoring items.
                // With maxResults 0, it stops at the first one and ranking returns an empty list.
                return highScoreCount >= maxResults * 2;
            }
            return false;
        }

        /// <summary>
        /// Rank results by relevance score and limit to maxResults
        /// </summary>
        private List<SearchResultItem> RankAndLimitResults(
            List<(SearchResultItem result, int score)> scoredResults, int maxResults)
        {
            // Sorts by score from highest to lowest, and breaks ties by the numeric value of Type,
            // lower first. LINQ ordering is stable, so remaining ties keep the order they were
            // collected in, and Take then cuts the list to maxResults.
            return scoredResults
                .OrderByDescending(r => r.score)
                .ThenBy(r => (int)r.result.Type)
                .Take(maxResults)
                .Select(r => r.result)
                .ToList();
        }
        #endregion

        #region Index Management
        /// <summary>
        /// Build the search index with all available searchable items
        /// </summary>
        public void BuildSearchIndex()
        {
            // This unlocked check skips the lock once the index exists. The second check inside
            // the lock stops a thread that was waiting on the lock from building again.
            if (_isIndexBuilt)
                return;

            lock (_indexLock)
            {
                if (_isIndexBuilt)
                    return;

                // Runs while holding _indexLock, so it never overlaps the inline build in
                // EnsureIndexBuilt or the reset in InvalidateIndex.
                BuildSearchIndexSynchronous();
            }
        }

        /// <summary>
        /// Build the search index synchronously (used by background task)
        /// </summary>
        private void BuildSearchIndexSynchronous()
        {
            try
            {
                // AddToIndex appends to existing lists. Clearing first stops a retry after a
                // partly failed build from filing the same items twice.
                _searchIndex.Clear();
                BuildMockSearchIndex();
                // Set only after every builder in BuildMockSearchIndex has returned.
                _isIndexBuilt = true;
            }
            catch (Exception)
            {
                // The exception is swallowed, and any entries already added stay in the index
                // until the next build clears it.
                _isIndexBuilt = false;
            }
        }

        /// <summary>
        /// Invalidate the search index and rebuild it
        /// </summary>
        public void InvalidateIndex()
        {
            // The flags and the index are reset together under the build lock, so a build running
            // under the same lock cannot interleave with the reset.
            lock (_indexLock)
            {
                _isIndexBuilt = false;
                _isIndexBuilding = false;
                _searchIndex.Clear();
            }

            // Clear all caches when index is invalidated
            ClearAllCaches();

            // Start rebuilding in background
            StartBackgroundIndexBuilding();
        }

        /// <summary>
        /// Clear all caches
        /// </summary>
        private void ClearAllCaches()
        {
            // All three caches are cleared under one lock hold, so a lookup never sees one cache
            // cleared and the others still full.
            lock (_cachelock)
            {
                _wordSplitCache.Clear();
                _normalizedQueryCache.Clear();
                _searchResultCache.Clear();
            }
        }

        /// <summary>
        /// Check if search index is ready for use
        /// </summary>
        public bool IsIndexReady => _isIndexBuilt;

        /// <summary>
        /// Get index building status
        /// </summary>
        public (bool isBuilt, bool isBuilding, bool hasTask) GetIndexStatus()
        {
            // hasTask is true only while the latest background task is still running. When no task
            // exists, the null-conditional gives a null bool?, and null == false is false.
            return (_isIndexBuilt, _isIndexBuilding, _indexBuildingTask?.IsCompleted == false);
        }
        #endregion

        #region Testing & Diagnostics
        /// <summary>
        /// Comprehensive test method to verify search service functionality
        /// </summary>
        public void TestSearchFunctionality()
        {
            // Every sample query goes through the public Search path, so the first one can block
            // while the index is still building.
            var status = GetIndexStatus();

            // Test some common searches
            string[] testQueries = { "startup", "calc", "general", "theme", "hotkey", "license", "bin", "text", "clipboard", "password", "timer", "contacts", "bookmarks", "snippets" };

            // Test performance
            var overallStopwatch = Stopwatch.StartNew();
            long totalSearchTime = 0;
            int totalResults = 0;

            // The first pass fills the result cache with keys such as "calc|15". The 14 queries
            // stay under the 50-entry limit, so this run alone does not clear that cache.
            foreach (var query in testQueries)
            {
                var stopwatch = Stopwatch.StartNew();
                var results = Search(query, 15);
                stopwatch.Stop();

                // ElapsedMilliseconds is truncated to whole milliseconds, so searches faster than
                // 1 ms add 0 to the total.
                totalSearchTime += stopwatch.ElapsedMilliseconds;
                totalResults += results.Count;

                var topResults = results.Take(2);
                foreach (var result in topResults)
                {
                }
            }

            // Test caching performance
            var repeatStopwatch = Stopwatch.StartNew();
            long repeatSearchTime = 0;

            // The first five queries are repeated with the same limit, so they map to the same
            // cache keys as the first pass. TryGetCachedResults serves them unless the caches were
            // cleared in between.
            foreach (var query in testQueries.Take(5))
            {
                var stopwatch = Stopwatch.StartNew();
                Search(query, 15); // This should be cached
                stopwatch.Stop();
                repeatSearchTime += stopwatch.ElapsedMilliseconds;
            }

            repeatStopwatch.Stop();
            overallStopwatch.Stop();

            lock (_cachelock)
            {
            }

            // Test icon loading for a few items
            TestIconLoading();
        }

        /// <summary>
        /// Test icon loading functionality
        /// </summary>
        private void TestIconLoading()
        {
            // Get a sample of search results
            var allResults = _searchIndex.Values.SelectMany(x => x).ToList();
            // Icon is null for every item whose LoadIcon call found no image.
            var resultsWithIcons = allResults.Where(x => x.Icon != null).ToList();
            // DependencyObject seals Equals to reference equality, so Distinct collapses icons
            // only when the image source returned the same BitmapImage instance.
            var uniqueIcons = resultsWithIcons.Select(x => x.Icon).Distinct().ToList();
        }
        #endregion

        #region Cache Management
        /// <summary>
        /// Get cache statistics for monitoring performance
        /// </summary>
        public (int wordSplitCacheSize, int queryCacheSize, int searchResultCacheSize, double cacheHitRatio) GetCacheStatistics()
        {
            // The four values are read under one lock, so they describe the same moment.
            lock (_cachelock)
            {
                // Simple cache hit ratio estimation (this is approximate)
                double estimatedHitRatio = _searchResultCache.Count > 0 ? Math.Min(0.8, _searchResultCache.Count / 50.0) : 0.0;

                return (
                    wordSplitCacheSize: _wordSplitCache.Count,
                    queryCacheSize: _normalizedQueryCache.Count,
                    searchResultCacheSize: _searchResultCache.Count,
                    cacheHitRatio: estimatedHitRatio
                );
            }
        }

        /// <summary>
        /// Clear all caches manually (useful for testing or memory management)
        /// </summary>
        public void ClearCaches()
        {
            // Clears the same caches as ClearAllCaches but leaves the index and build state alone,
            // so later searches recompute results from the current index.
            lock (_cachelock)
            {
                _wordSplitCache.Clear();
                _normalizedQueryCache.Clear();
                _searchResultCache.Clear();
            }
        }
        #endregion

        #region Private Search Implementation
        /// <summary>
        /// Ensure the search index is built
        /// </summary>
        private void EnsureIndexBuilt()
        {
            // Fast path with no lock and no waiting once any build has succeeded.
            if (_isIndexBuilt)
                return;

            // Wait for background building to complete, but with timeout
            if (WaitForIndexBuilding(1000) && _isIndexBuilt)
                return;

            // If background building failed or timed out, build synchronously
            lock (_indexLock)
            {
                // Checked again under the lock because the background build holds _indexLock for
                // its whole run. Reaching this point means that build has finished or never
                // started, and it may have succeeded while this thread waited for the lock.
                if (!_isIndexBuilt && !_isIndexBuilding)
                {
                    // Marks an inline build in progress, so GetIndexStatus reports it while it
                    // runs.
                    _isIndexBuilding = true;
                    try
                    {
                        BuildSearchIndexSynchronous();
                    }
                    finally
                    {
                        // The finally block clears the flag even if the build throws, so a later
                        // call can try again.
                        _isIndexBuilding = false;
                    }
                }
            }
        }

        /// <summary>
        /// Get normalized query with caching
        /// </summary>
        private string GetNormalizedQuery(string query)
        {
            // The same lock as the other caches, because two searches can normalize at the same
            // time.
            lock (_cachelock)
            {
                // Looked up by the raw, untrimmed query text.
                if (_normalizedQueryCache.TryGetValue(query, out string cached))
                {
                    return cached;
                }

                // ToLowerInvariant ignores the current culture. For example, "  CALC " becomes
                // "calc". Trimming comes after lower-casing, so whitespace-only differences still
                // get their own cache entries.
                string normalized = query.ToLowerInvariant().Trim();
                // When 25 raw queries are stored, the whole cache is emptied before the new one is
                // added.
                if (_normalizedQueryCache.Count >= MaxQueryCacheSize)
                {
                    _normalizedQueryCache.Clear();
                }
                _normalizedQueryCache[query] = normalized;
                return normalized;
            }
        }

        /// <summary>
        /// Get cached word split for keywords
        /// </summary>
        private string[] GetCachedWordSplit(string keywords)
        {
            // Called once for every phrase that is not an exact match, on every uncached search.
            lock (_cachelock)
            {
                if (_wordSplitCache.TryGetValue(keywords, out string[] cached))
                {
                    return cached;
                }

                // Split(' ') splits on single spaces only. A double space yields an empty word,
                // and StartsWith or IndexOf on an empty word never matches a non-empty query.
                string[] words = keywords.Split(' ');
                // The index holds more than 25 distinct phrases, so one full scan repeatedly fills
                // this cache and empties it.
                if (_wordSplitCache.Count >= MaxWordSplitCacheSize)
                {
                    _wordSplitCache.Clear();
                }
                _wordSplitCache[keywords] = words;
                return words;
            }
        }

        /// <summary>
        /// Cache search results
        /// </summary>
        private void CacheSearchResults(string cacheKey, List<SearchResultItem> results)
        {
            lock (_cachelock)
            {
                // The 51st distinct query-and-limit key empties every stored result list before it
                // is added.
                if (_searchResultCache.Count >= MaxCacheSize)
                {
                    _searchResultCache.Clear();
                }
                // A copy is stored, so the list returned to the current caller and the cached list
                // are separate objects.
                _searchResultCache[cacheKey] = new List<SearchResultItem>(results);
            }
        }

        /// <summary>
        /// Uses the same rules as CalculateRelevanceScoreOptimized, but an exact match adds 100
        /// instead of returning it. Words are split without the cache. For example, "calculator
        /// math" against "calc" scores 75 for containment plus 50 for the prefix, 125 in total.
        /// </summary>
        private int CalculateRelevanceScore(string keywords, string query)
        {
            int score = 0;

            // Exact match gets highest score
            if (keywords.Equals(query, StringComparison.OrdinalIgnoreCase))
                score += 100;

            // Contains match gets good score
            if (keywords.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                score += 75;

            // Individual keyword match gets moderate score
            var queryWords = keywords.Split(' ');
            // Loops over the words of the keyword phrase, despite the variable name. Each word
            // adds 50 when it starts with the query, or 25 when it only contains it.
            foreach (var word in queryWords)
            {
                if (word.StartsWith(query, StringComparison.OrdinalIgnoreCase))
                    score += 50;
                else if (word.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                    score += 25;
            }

            // More basic scoring - try to only fuzzy match if there are no results found
            if (score >= 50)
            {
                return score;
            }

            // Respect exact-match-only preference
            if (Thyme.Prefs == null || Thyme.Prefs.UseExactMatchOnly)
            {
                return score;
            }

            // Use fuzzy matching for spelling mistakes
            // Only apply fuzzy matching to queries with reasonable length to avoid expensive computations
            if (query.Length >= 2 && query.Length <= 15)
            {
                // First try using enhanced fuzzy matching against full keywords
                double fuzzyScore = FuzzyMatcher.FindBestWordMatch(keywords, query);
                // Add small boost for fuzzy matches (10-20 points)
                // This allows fuzzy matches to surface while keeping exact matches higher
                if (fuzzyScore >= 0.9)      // Very high similarity (catches single character typos)
                    score += 20;
                else if (fuzzyScore >= 0.8) // High similarity
                    score += 15;
                else if (fuzzyScore > 0.0)  // Any fuzzy match
                    score += 10;
            }

            return score;
        }

        /// <summary>
        /// Optimized version of CalculateRelevanceScore with cached word splitting
        /// </summary>
        private int CalculateRelevanceScoreOptimized(string keywords, string query)
        {
            // Exact match gets highest score
            if (keywords.Equals(query, StringComparison.OrdinalIgnoreCase))
                return 100;

            int score = 0;

            // Contains match gets good score
            if (keywords.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                score += 75;

            // Individual keyword match gets moderate score
            var queryWords = GetCachedWordSplit(keywords);
            foreach (var word in queryWords)
            {
                // Each word of the phrase adds 50 if it starts with the query, otherwise 25 if it
                // contains it. For "time" against "timer countdown stopwatch time", that gives 75
                // plus 50 plus 50, 175 in total.
                if (word.StartsWith(query, StringComparison.OrdinalIgnoreCase))
                    score += 50;
                else if (word.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                    score += 25;
            }

            // More basic scoring - try to only fuzzy match if there are no results found
            if (score >= 50)
            {
                return score;
            }

            // Respect exact-match-only preference
            if (Thyme.Prefs == null || Thyme.Prefs.UseExactMatchOnly)
            {
                return score;
            }

            // Use fuzzy matching for spelling mistakes
            // Only apply fuzzy matching to queries with reasonable length to avoid expensive computations
            if (query.Length >= 2 && query.Length <= 15)
            {
                // First try using enhanced fuzzy matching against full keywords
                double fuzzyScore = FuzzyMatcher.FindBestWordMatch(keywords, query);

                // Add small boost for fuzzy matches (10-20 points)
                // This allows fuzzy matches to surface while keeping exact matches higher
                if (fuzzyScore >= 0.9)      // Very high similarity (catches single character typos)
                    score += 20;
                else if (fuzzyScore >= 0.8) // High similarity
                    score += 15;
                else if (fuzzyScore > 0.0)  // Any fuzzy match
                    score += 10;
            }

            return score;
        }

        /// <summary>
        /// Returns the exact edit distance only when both strings are at most 20 characters long
        /// and differ in length by at most 2. Otherwise it returns a capped or early value: the
        /// length difference, a fixed 3, or a row minimum above 2.
        /// </summary>
        internal static int CalculateLevenshteinDistance(string source, string target)
        {
            // With one string empty, the distance is the other string's length: insert every
            // character.
            if (string.IsNullOrEmpty(source))
            {
                if (string.IsNullOrEmpty(target)) return 0;
                return target.Length;
            }
            // For example, "abc" against "abcdef" differs in length by 3 and returns 3 straight
            // away; strings longer than 20 characters return 3 whatever their content.
            if (string.IsNullOrEmpty(target)) return source.Length;

            // Early termination for very different strings
            if (Math.Abs(source.Length - target.Length) > 2)
                return Math.Abs(source.Length - target.Length);

            // Optimize for very common cases
            if (source.Length > 20 || target.Length > 20)
                return 3; // Assume long strings are different enough

            // Ensure source is the shorter string for efficiency
            if (source.Length > target.Length)
            {
                // After the swap, source is the shorter string, so each row array has length of
                // the shorter string plus one.
                var temp = target;
                target = source;
                source = temp;
            }

            // Only two rows are kept, so memory grows with the shorter string rather than with the
            // product of both lengths.
            var previousRow = new int[source.Length + 1];
            var currentRow = new int[source.Length + 1];

            // Initialize first row
            for (int j = 0; j <= source.Length; j++)
                previousRow[j] = j;

            // Rows step through target, the longer string, and columns through source.
            for (int i = 1; i <= target.Length; i++)
            {
                // The first column is i, the cost of deleting the first i characters of target.
                currentRow[0] = i;
                int minInRow = i;

                for (int j = 1; j <= source.Length; j++)
                {
                    // Matching characters cost 0 and a substitution costs 1.
                    int cost = (target[i - 1] == source[j - 1]) ? 0 : 1;
                    // Takes the cheapest of insertion, left plus one; deletion, above plus one;
                    // and substitution or match, diagonal plus cost.
                    currentRow[j] = Math.Min(
                        Math.Min(currentRow[j - 1] + 1, previousRow[j] + 1),
                        previousRow[j - 1] + cost);

                    // Every cell in the next row is at least the smallest cell in this row, so the
                    // row minimum is a lower bound on the final distance.
                    minInRow = Math.Min(minInRow, currentRow[j]);
                }

                // Early termination if the minimum value in current row exceeds threshold
                if (minInRow > 2) // Strings are too different
                    return minInRow;

                // Swap rows
                var temp = previousRow;
                // Swapping the references reuses both arrays. After the last iteration,
                // previousRow holds the final row.
                previousRow = currentRow;
                currentRow = temp;
            }

            // For example, "calc" against "cals" gives equal lengths, no swap, and a final cell of
            // 1 for the single substitution.
            return previousRow[source.Length];
        }

        /// <summary>
        /// The call order sets the dictionary's insertion order, which drives scan order, early
        /// termination and the order of tied results.
        /// </summary>
        private void BuildMockSearchIndex()
        {
            BuildNavigationPagesIndex();
            BuildGeneralSettingsIndex();
            BuildReactionPagesIndex();
            BuildControlSwitchesIndex();
            BuildActionItemsIndex();
            BuildDetailedSettingsIndex();
        }

        /// <summary>
        /// Tuple fields are keyword phrase, title, description, location label, page navigation
        /// target and requested icon name.
        /// </summary>
        private void BuildNavigationPagesIndex()
        {
            var navigationPages = new[]
            {
                ("general main basic settings", "General", "Basic Thyme settings", "Main Menu", "General", "gear-fine"),
                ("appearance theme color visual style", "Appearance", "Colors and themes", "Main Menu", "Appearance", "palette"),
                ("hotkeys shortcuts keyboard keys", "Hotkeys", "Keyboard shortcuts", "Main Menu", "Hotkeys", "keyboard"),
                ("text expansion snippets macros expand", "Text Expansion", "Text snippets and macros", "Main Menu", "TextExpansion", "text-aa"),
                ("license legal copyright terms agreement", "License", "Legal information and terms", "Main Menu", "License", "certificate")
            };

            foreach (var (keywords, title, description, location, target, icon) in navigationPages)
            {
                // Top-level pages get no highlight target, so choosing one only opens that page.
                AddToIndex(keywords, CreateSearchResultItem(title, description, location, SearchResultType.Page, target, icon));
            }
        }

        /// <summary>
        /// Icons are loaded during the build, not per search. IconPath keeps the requested name
        /// even when LoadIcon returns null.
        /// </summary>
        private SearchResultItem CreateSearchResultItem(string title, string description, string location, SearchResultType type, string navigationTarget, string iconName, string? highlightTarget = null)
        {
            var finalCategory = DetermineFinalCategory(location, type);
            
            return new SearchResultItem
            {
                Title = title,
                Description = description,
                Location = location,
                Type = finalCategory,
                NavigationTarget = navigationTarget,
                HighlightTarget = highlightTarget,
                Icon = LoadIcon(iconName),
                IconPath = iconName
            };
        }

        /// <summary>
        /// The location is ignored. Only Other changes, and it becomes Page; for example, the reset
        /// buttons built as Other end up typed Page and rank with pages on ties.
        /// </summary>
        private SearchResultType DetermineFinalCategory(string location, SearchResultType originalType)
        {
            return originalType == SearchResultType.Other ? SearchResultType.Page : originalType;
        }

        /// <summary>
        /// Here the tuple's target field becomes the highlight target, and navigation always goes
        /// to the "General" page.
        /// </summary>
        private void BuildGeneralSettingsIndex()
        {
            var generalSettings = new[]
            {
                ("startup windows launch boot start", "Start on Windows startup", "Launch with Windows", "General", "startupSwitch", "rocket-launch"),
                ("priority frequently used items", "Prioritize frequently used items", "Show popular items first", "General", "prioritySwitchControl", "star"),
                ("preferences location folder path", "Preferences location", "Where settings are saved", "General", "preferencesLocation", "folder")
            };

            foreach (var (keywords, title, description, location, target, icon) in generalSettings)
            {
                AddToIndex(keywords, CreateSearchResultItem(title, description, location, SearchResultType.Setting, "General", icon, target));
            }
        }

        /// <summary>
        /// Every entry gets location "Reactions" and type Page, and its target names the page to
        /// open.
        /// </summary>
        private void BuildReactionPagesIndex()
        {
            var reactions = new[]
            {
                ("calculator math calculations numbers", "Calculator", "Math calculations", "Calculator", "math-operations"),
                ("thyme commands built-in internal", "Thyme Commands", "Built-in commands", "ThymeCommands", "gear-fine"),
                ("file explorer files folders search", "File Explorer", "Search files and folders", "FileExplorer", "hard-drives"),
                ("clipboard copy paste history", "Clipboard", "Copy and paste history", "Clipboard", "clipboard-text"),
                ("system commands windows cmd shell", "System Commands", "Windows system commands", "SystemCommands", "terminal-window"),
                ("bookmarks favorites links urls web", "Bookmarks", "Favorite links and URLs", "Bookmarks", "bookmark"),
                ("app launcher applications programs exe", "App Launcher", "Launch applications", "AppLauncher", "rocket-launch"),
                ("thesaurus synonyms words dictionary", "Thesaurus", "Find synonyms and related words", "Thesaurus", "book-open"),
                ("numeric converter binary hex decimal base", "Numeric Converter", "Convert between number bases", "NumericConverter", "hash"),
                ("password generator security random pwgen", "Password Generator", "Generate secure passwords", "PasswordGenerator", "key"),
                ("open urls web browser links", "Open URLs", "Quick web searches and links", "OpenURLs", "globe"),
                ("snippets text templates code", "Snippets", "Text templates and code snippets", "Snippets", "code"),
                ("contacts people address book", "Contacts", "Address book and contacts", "Contacts", "address-book"),
                ("lorem ipsum placeholder text dummy", "Lorem Ipsum", "Generate placeholder text", "LoremIpsum", "text-aa"),
                ("timer countdown stopwatch time", "Timer", "Countdown and stopwatch", "Timer", "timer")
            };

            foreach (var (keywords, title, description, target, icon) in reactions)
            {
                AddToIndex(keywords, CreateSearchResultItem(title, description, "Reactions", SearchResultType.Page, target, icon));
            }
        }

        /// <summary>
        /// Both switches navigate to "General" and highlight the named control.
        /// "prioritySwitchControl" is also used by a general setting filed under another phrase.
        /// </summary>
        private void BuildControlSwitchesIndex()
        {
            var switches = new[]
            {
                ("startup toggle switch on off", "Startup toggle", "Turn startup on/off", "General", "startupSwitchControl", "toggle"),
                ("priority toggle switch frequently used", "Priority toggle", "Enable usage priority", "General", "prioritySwitchControl", "toggle")
            };

            foreach (var (keywords, title, description, location, target, iconName) in switches)
            {
                AddToIndex(keywords, CreateSearchResultItem(title, description, location, SearchResultType.Setting, "General", iconName, target));
            }
        }

        /// <summary>
        /// These two entries are built as Other, which DetermineFinalCategory turns into Page,
        /// while each still highlights its button.
        /// </summary>
        private void BuildActionItemsIndex()
        {
            var generalActions = new[]
            {
                ("change preferences folder location", "Change preferences folder", "Select new location", "General", "changePreferencesButton", "folder-open"),
                ("reset preferences folder default", "Reset preferences folder", "Restore default location", "General", "resetPreferencesButton", "arrow-counter-clockwise")
            };

            foreach (var (keywords, title, description, location, target, iconName) in generalActions)
            {
                AddToIndex(keywords, CreateSearchResultItem(title, description, location, SearchResultType.Other, "General", iconName, target));
            }

            var documents = new[]
            {
                ("bin binary executable program", "App Launcher", "Launch binary executables", "Reactions", "AppLauncher", "rocket-launch"),
                ("legal copyright terms conditions", "License Agreement", "View legal terms", "License", "License", "certificate"),
                ("color theme dark light appearance", "Color Themes", "Change visual appearance", "Appearance", "Appearance", "palette"),
                ("keyboard shortcut key combination", "Keyboard Shortcuts", "Configure key combinations", "Hotkeys", "Hotkeys", "keyboard"),
                ("expand text macro abbreviation", "Text Macros", "Expand abbreviations", "Text Expansion", "TextExpansion", "text-aa")
            };

            foreach (var (keywords, title, description, location, target, iconName) in documents)
            {
                // Entries located under "Reactions" become pages with no highlight. All others
                // become settings whose highlight comes from GetHighlightTarget.
                var type = location == "Reactions" ? SearchResultType.Page : SearchResultType.Setting;
                // For example, "Color Themes" with target "Appearance" gets highlight
                // "themeSelector", while "License Agreement" with target "License" gets null.
                var highlightTarget = type == SearchResultType.Setting ? GetHighlightTarget(target) : null;
                AddToIndex(keywords, CreateSearchResultItem(title, description, location, type, target, iconName, highlightTarget));
            }
        }

        /// <summary>
        /// Maps a page name to the control highlighted on that page. Any other page returns null,
        /// which means no highlight.
        /// </summary>
        private string? GetHighlightTarget(string navigationTarget)
        {
            return navigationTarget switch
            {
                "Appearance" => "themeSelector",
                "Hotkeys" => "hotkeysList",
                "TextExpansion" => "expansionList",
                _ => null
            };
        }

        /// <summary>
        /// These builders run in this order after the earlier ones, so their phrases come later in
        /// the scan.
        /// </summary>
        private void BuildDetailedSettingsIndex()
        {
            BuildSectionIndex();
            BuildGeneralPanelDetailedSettings();
            BuildPasswordGeneratorSettings();
            BuildCalculatorSettings();
            BuildTimerSettings();
            BuildHotkeysSettings();
            BuildAppearanceSettings();
            BuildTextExpansionSettings();
            BuildClipboardSettings();
            BuildLicenseSettings();
        }

        /// <summary>
        /// Sections navigate to their page with no highlight target, and keep type Section
        /// unchanged.
        /// </summary>
        private void BuildSectionIndex()
        {
            var sections = new[]
            {
                ("display settings general ui interface", "Display Settings", "General interface and display options", "General", "General", "gear-fine"),
                ("password default values settings options", "Default Values", "Default password generation settings", "Password Generator", "PasswordGenerator", "password"),
                ("calculator decimal mark format settings", "Decimal Mark", "Decimal number format settings", "Calculator", "Calculator", "math-operations"),
                ("timer settings configuration options", "Timer Settings", "Timer configuration options", "Timer", "Timer", "timer"),
                ("system hotkeys shortcuts activation keys", "System Hotkeys", "System-wide keyboard shortcuts", "Hotkeys", "Hotkeys", "keyboard"),
                ("excluded windows hotkey exceptions list", "Excluded Windows", "Windows excluded from hotkey actions", "Hotkeys", "Hotkeys", "keyboard"),
                ("user hotkeys custom shortcuts personal", "User Hotkeys", "Custom user-defined keyboard shortcuts", "Hotkeys", "Hotkeys", "keyboard"),
                ("focus settings hotkey reply field", "Focus Settings", "Keyboard focus configuration", "Hotkeys", "Hotkeys", "keyboard"),
                ("appearance themes colors visual styling", "Themes", "Visual themes and color schemes", "Appearance", "Appearance", "palette"),
                ("text expansion macros list management", "Expansions", "Text expansion macros and keywords", "Text Expansion", "TextExpansion", "text-aa"),
                ("text expansion controls management buttons", "Controls", "Text expansion management controls", "Text Expansion", "TextExpansion", "text-aa"),
                ("clipboard history settings configuration", "History Settings", "Clipboard history configuration", "Clipboard", "Clipboard", "clipboard-text"),
                ("clipboard size constraints limits settings", "Size Constraints", "Clipboard item size limitations", "Clipboard", "Clipboard", "clipboard-text"),
                ("license key activation settings management", "License Key", "License key management and activation", "License", "License", "certificate")
            };

            foreach (var (keywords, title, description, location, target, iconName) in sections)
            {
                AddToIndex(keywords, CreateSearchResultItem(title, description, location, SearchResultType.Section, target, iconName));
            }
        }

        /// <summary>
        /// The location strings use an arrow to separate page and section, for example "General →
        /// Display Settings". Each target is a control name used as the highlight.
        /// </summary>
        private void BuildGeneralPanelDetailedSettings()
        {
            var generalPanelSettings = new[]
            {
                ("maximum items displayed limit count results", "Maximum Items Displayed", "Set the number of items shown in search results", "General → Display Settings", "maxItemsDisplayedContainer", "gear-fine"),
                ("show thyme icon search field logo display", "Show Thyme Icon in Search Field", "Display Thyme logo in the search interface", "General → Display Settings", "iconSwitchControl", "gear-fine"),
                ("store command history save commands remember", "Store Command History", "Remember previously used commands", "General → Display Settings", "historySwitchControl", "gear-fine"),
                ("exact match only fuzzy search typo approximate", "Exact Match Only", "Disable fuzzy matching for search (requires exact text matches)", "General → Display Settings", "exactMatchSwitchControl", "gear-fine")
            };

            foreach (var (keywords, title, description, location, target, iconName) in generalPanelSettings)
            {
                AddToIndex(keywords, CreateSearchResultItem(title, description, location, SearchResultType.Setting, "General", iconName, target));
            }
        }

        /// <summary>
        /// Every entry shares the requested icon "password", which GetKnownIconName maps to the
        /// same name.
        /// </summary>
        private void BuildPasswordGeneratorSettings()
        {
            var passwordSettings = new[]
            {
                ("password length slider size characters", "Password Length", "Adjust default password length", "Password Generator → Default Values", "passwordLengthSlider", SearchResultType.Setting),
                ("password uppercase letters capital", "Include Uppercase Letters", "Use capital letters in passwords", "Password Generator → Default Values", "uppercaseSwitch", SearchResultType.Setting),
                ("password paste automatic generation", "Paste Password After Generation", "Automatically paste generated passwords", "Password Generator → Default Values", "pasteAutomaticallySwitch", SearchResultType.Setting),
                ("password symbols special characters", "Include Symbols", "Use special characters in passwords", "Password Generator → Default Values", "symbolsSwitch", SearchResultType.Setting)
            };

            foreach (var (keywords, title, description, location, target, type) in passwordSettings)
            {
                AddToIndex(keywords, CreateSearchResultItem(title, description, location, type, "PasswordGenerator", "password", target));
            }
        }

        /// <summary>
        /// Both entries open the Calculator page and highlight their own control.
        /// </summary>
        private void BuildCalculatorSettings()
        {
            var calculatorSettings = new[]
            {
                ("calculator decimal mark comma dot", "Decimal Mark Format", "Choose comma or dot for decimal numbers", "Calculator → Decimal Mark", "decimalMarkOptions", SearchResultType.Setting),
                ("calculator infer decimal format input", "Infer Decimal Mark", "Automatically detect decimal format from input", "Calculator → Decimal Mark", "inferDecimalSwitch", SearchResultType.Setting)
            };

            foreach (var (keywords, title, description, location, target, type) in calculatorSettings)
            {
                AddToIndex(keywords, CreateSearchResultItem(title, description, location, type, "Calculator", "math-operations", target));
            }
        }

        /// <summary>
        /// A single entry that highlights the duration field on the Timer page.
        /// </summary>
        private void BuildTimerSettings()
        {
            AddToIndex("timer default duration time minutes seconds", 
                CreateSearchResultItem("Default Timer Duration", "Set default timer length (HH:MM:SS format)", "Timer → Settings", SearchResultType.Setting, "Timer", "timer", "defaultTimerDurationField"));
        }

        private void BuildHotkeysSettings()
        {
            var basicHotkeys = new[]
            {
                ("activate thyme hotkey shortcut main activation", "Activate Thyme Hotkey", "Configure main activation key combination", "MainActivationRecordButton"),
                ("magnify text hotkey zoom enlarge magnification", "Magnify Text Hotkey", "Configure text magnification shortcut", "MagnifyRecordButton"),
                ("pick color hotkey color picker shortcut", "Pick Color Hotkey", "Configure color picker activation shortcut", "ColorPickerRecordButton")
            };

            foreach (var (keywords, title, description, target) in basicHotkeys)
            {
                // The icon comes from the keyword text. Only the color picker phrase contains
                // "color", so it gets "color-picker", and the others get "hotkey".
                AddToIndex(keywords, CreateSearchResultItem(title, description, "Hotkeys → System Hotkeys", SearchResultType.Setting, "Hotkeys", 
                    keywords.Contains("color") ? "color-picker" : "hotkey", target));
            }

            // The tuple also carries the type and icon. The reset and list entries are Other, so
            // they become Page after DetermineFinalCategory.
            var dragWindowSettings = new[]
            {
                ("drag window hotkey move windows shortcut", "Drag Window Hotkey", "Configure window dragging key combination", "Hotkeys → System Hotkeys", "DragWindowRecordButton", SearchResultType.Setting, "hotkey"),
                ("reset drag window hotkey clear shortcut", "Reset Drag Window Hotkey", "Clear the drag window key combination", "Hotkeys → System Hotkeys", "DragWindowResetButton", SearchResultType.Other, "hotkey"),
                ("excluded windows list ignore drag window", "Excluded Windows List", "Manage windows ignored by drag window feature", "Hotkeys → Excluded Windows", "ExcludedWindowsListBox", SearchResultType.Other, "hotkey")
            };

            foreach (var (keywords, title, description, location, target, type, iconName) in dragWindowSettings)
            {
                AddToIndex(keywords, CreateSearchResultItem(title, description, location, type, "Hotkeys", iconName, target));
            }

            // Both entries are built as Other, so they are typed Page, located under "Hotkeys →
            // User Hotkeys" and navigate to the Hotkeys page.
            var userHotkeySettings = new[]
            {
                ("user hotkeys custom shortcuts manage add", "User Hotkeys Management", "Add and manage custom hotkey shortcuts", "UserHotkeysContainer"),
                ("add user hotkey create custom shortcut", "Add User Hotkey", "Create a new custom hotkey shortcut", "AddHotkeyButton")
            };

            foreach (var (keywords, title, description, target) in userHotkeySettings)
            {
                AddToIndex(keywords, CreateSearchResultItem(title, description, "Hotkeys → User Hotkeys", SearchResultType.Other, "Hotkeys", "hotkey", target));
            }

            // The first two entries highlight the same "TabFocusOption" control under different
            // phrases, so one query can return both.
            var focusSettings = new[]
            {
                ("focus reply tab shift key settings", "Focus Reply Settings", "Configure key for focusing reply field", "Hotkeys → Focus Settings", "TabFocusOption", SearchResultType.Setting),
                ("tab focus option reply field", "Tab Focus Option", "Use Tab key to focus reply field", "Hotkeys → Focus Settings", "TabFocusOption", SearchResultType.Setting),
                ("left shift focus option reply field", "Left Shift Focus Option", "Use Left Shift key to focus reply field", "Hotkeys → Focus Settings", "LeftShiftFocusOption", SearchResultType.Setting)
            };

            foreach (var (keywords, title, description, location, target, type) in focusSettings)
            {
                AddToIndex(keywords, CreateSearchResultItem(title, description, location, type, "Hotkeys", "hotkey", target));
            }
        }

        private void BuildAppearanceSettings()
        {
            // This entry highlights "themeSelector", the same control that GetHighlightTarget
            // gives for the Appearance page.
            AddToIndex("appearance themes selection colors", 
                CreateSearchResultItem("Appearance Themes", "Choose and customize visual themes", "Appearance → Themes", SearchResultType.Setting, "Appearance", "palette", "themeSelector"));
        }

        private void BuildTextExpansionSettings()
        {
            // The two text expansion entries differ in type: the list is a Setting, while the add
            // button is Other and so becomes Page.
            AddToIndex("text expansion macros keywords", 
                CreateSearchResultItem("Text Expansion List", "Manage keyword expansions and macros", "Text Expansion → Expansions", SearchResultType.Setting, "TextExpansion", "text-aa", "expansionList"));

            AddToIndex("add text expansion create new macro", 
                CreateSearchResultItem("Add Text Expansion", "Create a new text expansion macro", "Text Expansion → Controls", SearchResultType.Other, "TextExpansion", "text-aa", "AddTextExpansionButton"));
        }

        private void BuildClipboardSettings()
        {
            // All entries open the Clipboard page with the "clipboard-text" icon. Only the
            // clear-history button is Other, so it becomes Page.
            var clipboardSettings = new[]
            {
                ("clipboard saved items history size", "Saved Items Count", "Number of clipboard items to remember", "Clipboard → History Settings", "historySizeSlider", SearchResultType.Setting),
                ("clipboard delete items lifespan timeout", "Delete Items Timeout", "When to automatically delete clipboard items", "Clipboard → History Settings", "deleteItemsSelect", SearchResultType.Setting),
                ("clipboard persistent history save", "Persistent Clipboard History", "Save clipboard history between sessions", "Clipboard → History Settings", "persistentHistorySwitch", SearchResultType.Setting),
                ("clipboard max size characters limit", "Max Clipboard Size", "Maximum size limit for clipboard items", "Clipboard → Size Constraints", "maxSizeSelectContainer", SearchResultType.Setting),
                ("clipboard clear history delete all items", "Clear Clipboard History", "Delete all saved clipboard items", "Clipboard → History Settings", "ClearButton", SearchResultType.Other)
            };

            foreach (var (keywords, title, description, location, target, type) in clipboardSettings)
            {
                AddToIndex(keywords, CreateSearchResultItem(title, description, location, type, "Clipboard", "clipboard-text", target));
            }
        }

        private void BuildLicenseSettings()
        {
            // All entries request "user-circle" rather than the "certificate" icon used by the
            // License page entries.
            var licenseSettings = new[]
            {
                ("license key input activation code enter", "License Key Input", "Enter your Thyme license key", "License → License Key", "LicenseInputTextBox", SearchResultType.Setting),
                ("save license activate key apply", "Save License", "Apply and activate the entered license key", "License → License Key", "SaveLicenseButton", SearchResultType.Other),
                ("delete license remove deactivate key", "Delete License", "Remove and deactivate the current license", "License → License Key", "DeleteLicenseButton", SearchResultType.Other)
            };

            foreach (var (keywords, title, description, location, target, type) in licenseSettings)
            {
                AddToIndex(keywords, CreateSearchResultItem(title, description, location, type, "License", "user-circle", target));
            }
        }

        /// <summary>
        /// Items added under a phrase that already exists join its list and share its score. A
        /// rebuild that skipped clearing would therefore file each item twice.
        /// </summary>
        private void AddToIndex(string keywords, SearchResultItem item)
        {
            if (!_searchIndex.ContainsKey(keywords))
            {
                _searchIndex[keywords] = new List<SearchResultItem>();
            }

            _searchIndex[keywords].Add(item);
        }

        /// <summary>
        /// Returns null when the name has no mapping, when Thyme.Images is null, when the lookup
        /// finds nothing, or when the lookup throws.
        /// </summary>
        private BitmapImage? LoadIcon(string iconName)
        {
            try
            {
                string? knownIconName = GetKnownIconName(iconName);

                if (knownIconName != null)
                {
                    // The null-conditional turns a missing image source into a null icon instead
                    // of an exception.
                    var icon = Thyme.Images?.GetLocalImage(knownIconName);
                    if (icon != null)
                    {
                        return icon;
                    }
                }

                return null; // no icon available
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Maps requested icon names onto the smaller set of local image names. Several names share
        /// one image; for example, "keyboard", "palette" and "certificate" all become "gear-fine",
        /// and "bookmark" becomes "star". Any name not listed returns null, which gives the item no
        /// icon.
        /// </summary>
        private string? GetKnownIconName(string requestedIcon)
        {
            return requestedIcon switch
            {
                "gear-fine" or "palette" or "color" or "theme" or "brush" => "gear-fine",
                "input" or "keyboard" or "keys" => "gear-fine",
                "text-aa" or "text" or "font" or "type" => "lorem-ipsum",
                "license" or "document" or "file" or "certificate" => "gear-fine",
                "math-operations" => "math-operations",
                "console" or "terminal" or "terminal-window" or "cmd" => "monitor",
                "bookmark" => "star",
                "rocket-launch" => "rocket-launch",
                "book-open" => "book-open",
                "hash" or "number" or "binary" => "binary",
                "security" or "password" or "lock" or "key" => "password",
                "globe" => "globe",
                "clipboard-text" => "clipboard-text",
                "brackets" or "code" or "code-block" => "code-block",
                "user-circle" or "address-book" => "user-circle",
                "lorem-ipsum" => "lorem-ipsum",
                "timer" => "timer",
                "hard-drives" => "hard-drives",
                _ => null
            };
        }
        #endregion
    }
}
