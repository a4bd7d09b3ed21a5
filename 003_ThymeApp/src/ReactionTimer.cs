/*
 * Runs countdown timers from input that starts with "timer". Reply parses a duration from the rest
 * of the input, or takes the preference default, and offers it as a reply whose payload is a
 * TimerDuration. Selecting that reply calls StartTimer, which creates a DispatcherTimer and
 * records it in the shared timers list. Every Reply also lists each running timer with its end
 * time, and selecting or focusing one of those stops it and removes it. When a timer fires, its
 * Tick handler removes it, plays the custom or bundled sound, and shows an elapsed message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Windows.Threading;
using System.IO;
using System.Text.RegularExpressions;
using ThymeApp.UI;

namespace ThymeApp {

	/// <summary>
	/// Record of one running timer, kept in ReactionTimer.timers. Reply also uses one as a scratch
	/// holder for a duration and label, with a null Timer.
	/// </summary>
	public class TimerData {
    public DispatcherTimer Timer { get; set; }
    /// <summary>
    /// Set when the timer starts; Reply adds Duration to it to show the end time.
    /// </summary>
    public DateTime StartTime { get; set; }

    public string OriginalInput { get; set; }
    public string TimerLabel { get; set; }
    public TimerDuration Duration { get; set; }

    public TimerData(DispatcherTimer timer, DateTime startTime, string originalInput, string label, TimerDuration duration) {
      Timer = timer;
      StartTime = startTime;
      OriginalInput = originalInput;
      TimerLabel = label;
      Duration = duration;
    }
  }

	public class TimerDuration {
    public int Hours { get; }
    public int Minutes { get; }
    public int Seconds { get; }
    private readonly long _totalMilliseconds;

    public TimerDuration(int hours, int minutes, int seconds) {
      Hours = hours;
      Minutes = minutes;
      Seconds = seconds;
      // Computed in long arithmetic. For example, 99h59m59s gives 359,999 seconds, or 359,999,000
      // ms.
      _totalMilliseconds = ((hours * 3600L) + (minutes * 60L) + seconds) * 1000L;
    }

    public System.TimeSpan ToTimeSpan() => System.TimeSpan.FromMilliseconds(_totalMilliseconds);

    /// <summary>
    /// Zero-padded form: 1h5m7s gives "01h05m07s". The reply text is built by FormatTimeSpan
    /// instead.
    /// </summary>
    public override string ToString() => $"{Hours:D2}h{Minutes:D2}m{Seconds:D2}s";
  }

	public class ReactionTimer : ReactionBase {

    /// <summary>
    /// Running timers: StartTimer adds entries, and they are removed when they fire, when stopped
    /// from a reply, or when Stop clears the list.
    /// </summary>
    public List<TimerData> timers = new List<TimerData>();

    public ReactionTimer() {
      // Saved preferences are loaded as soon as the reaction is constructed, before any Reply can
      // read the default duration.
      Thyme.Saves.LoadPref(Prefs);
    }

    public override void Init() {
      DisplayName = "Timer";
      DisplayDescription = "Set timers.";
      InternalName = "timer";
    }

    public override void UpdateTriggers() {
      // Reply chooses its case from the trimmed text itself, not from which of these triggers
      // fired.
      SetTriggers(new[] {

        new RTrigger("timer", RTrigger.KeyType.InputMatchesKey, RPriority.Fallback)
        , new RTrigger("timer", RTrigger.KeyType.InputStartsWithKey, RPriority.High)
        , new RTrigger("timer stop all", RTrigger.KeyType.InputMatchesKey, RPriority.Override)

      });
    }

    private void StartTimer(TimerDuration duration, string label, string originalInput) {

      Log.Info($"StartTimer called with duration: {duration.Hours}h {duration.Minutes}m {duration.Seconds}s");

      var timer = new DispatcherTimer() {
        Interval = duration.ToTimeSpan()
      };

      // Fires after Interval. Stopping the timer and dropping its TimerData here makes it fire
      // once and takes it off the running list before the sound and dialogs.
      timer.Tick += (sender, e) => {

        var timerToRemove = timers.FirstOrDefault(t => t.Timer == timer);
        if (timerToRemove != null) {
          timer.Stop();
          timers.Remove(timerToRemove);
        }

        string audioFilePath;
        // An empty CustomSoundPath, or prefs of another type, falls back to timer-end.wav under
        // thymedata/local/audio in the executable's folder.
        if (Prefs is ReactionTimerPrefs prefs) {
          if (!string.IsNullOrEmpty(prefs.CustomSoundPath)) {
            Log.Info("ReactionTimer.Tick: CustomSoundPath: " + prefs.CustomSoundPath);
            audioFilePath = prefs.CustomSoundPath;
          } else {
            audioFilePath = Path.Combine(Utils.GetExecutableFolder(), "thymedata", "local", "audio", "timer-end.wav");
          }
        } else {
          audioFilePath = Path.Combine(Utils.GetExecutableFolder(), "thymedata", "local", "audio", "timer-end.wav");
        }

        Log.Info("ReactionTimer.Tick: audioFilePath: " + audioFilePath);

        SoundPlayer player = new SoundPlayer(audioFilePath);

        // Each failure to play is reported in its own dialog, and the elapsed dialog below is
        // still shown afterwards.
        try {
          player.Play();
        } catch (FileNotFoundException) {
          MessageDialog.Show("Error: Sound file not found at &#x27;" + audioFilePath + "&#x27;.", "", MessageDialogButtons.OK, MessageDialogImage.Information);
        } catch (InvalidOperationException ex) {
          MessageDialog.Show("Error playing sound: " + ex.Message, "", MessageDialogButtons.OK, MessageDialogImage.Information);
        } catch (Exception ex) {
          MessageDialog.Show("An unexpected error occurred: " + ex.Message, "", MessageDialogButtons.OK, MessageDialogImage.Information);
        }
        // timer.Interval is the TimeSpan form of the duration, e.g. 00:05:00 for five minutes.
        MessageDialog.Show("Timer set to " + timer.Interval.ToString() + " elapsed!", "", MessageDialogButtons.OK, MessageDialogImage.Information);

        // Runs once the elapsed-message call returns.
        player.Stop();

      }; // timer.Tick

      var timerData = new TimerData(timer
        , DateTime.Now
        , originalInput
        , label
        , duration
      );

      timers.Add(timerData);
      // The timer starts only after its entry is in timers, so the Tick handler can find and
      // remove it.
      timer.Start();
    }

    public override void Stop() {
      // Stopped timers never tick, so their sound and dialog never run.
      foreach (var timerData in timers) {
        timerData.Timer.Stop();
      }

      timers.Clear();
    }

    public override List<string> GetHints() {
      return new List<string>();
    }

    protected override void Reply(string inputString, ref SmartList<RReply> targetList, RTrigger activeTrigger) {

      // Lowercasing and trimming let "Timer 5 " or "TIMER STOP ALL" reach the same cases.
      string trimmedInput = inputString.Trim().ToLowerInvariant();

      // Handle default timer prefs display (just "timer" input)

      TimerData timerData = new TimerData(null, DateTime.Now, trimmedInput, null, null);

      // The timerData above is scratch: its Duration and TimerLabel only feed the replies built
      // below, and it never enters timers.
      switch(trimmedInput) {

        case "timer stop all":
          Stop();
          targetList.Add(new RReply("Stops all active timers.", null, ReactionIcon, RPriority.Normal, this, RAction.None));
          break;
          
        case "timer": {
            // Get default timer from preferences
            var defaultTimeSpan = ((ReactionTimerPrefs)Prefs).DefaultTimerDuration;
            // Reads this reaction's ReactionTimerPrefs, which its control panel edits. Days in the
            // TimeSpan are dropped.
            timerData.Duration = new TimerDuration(defaultTimeSpan.Hours, defaultTimeSpan.Minutes, defaultTimeSpan.Seconds);
            timerData.TimerLabel = "Select to start the timer!";
            // The payload is the TimerDuration itself, which Select passes to StartTimer. A
            // five-minute default reads "Set a new timer: 5m 0s".
            var reply = new RReply($"Set a new timer: {FormatTimeSpan(timerData.Duration)}", timerData.TimerLabel, ReactionIcon, RPriority.Normal, timerData.Duration, this, RAction.Select);
            targetList.Add(reply);
          }
          break;

        // Any other input starting with "timer", such as "timer 1h30m" or "timer 0:45:00". The
        // text after the first six characters is parsed.
        default: {
            // Handle either time string or integer input after "timer"
            string input = trimmedInput.Substring("timer ".Length).Trim();

            // Default duration
            timerData.Duration = null;

            // Try parsing raw integer as minutes
            if (int.TryParse(input, out int minutes)) {
              // A plain integer means minutes, split into hours; e.g. 90 gives 1h30m. It shares
              // the 99h59m59s cap of the other formats, and negatives are rejected.
              timerData.Duration = minutes >= 0 ? ParseTimeString(minutes + "m") : null;
            } else {
              // Non-integer text goes to ParseTimeString, which returns null for anything it
              // cannot read, and that leads to the error reply below.
              timerData.Duration = ParseTimeString(input);
            }

            if (timerData.Duration == null) {
              targetList.Add(new RReply("Invalid timer format. Use 00h00m00s", null, ReactionIcon, RPriority.Normal, this, RAction.None));
            } else {
              timerData.TimerLabel = "Select to start the timer!";
              var reply = new RReply($"Set a new timer: {FormatTimeSpan(timerData.Duration)}", timerData.TimerLabel, ReactionIcon, RPriority.Normal, timerData.Duration, this, RAction.Select);
              targetList.Add(reply);
            }
          }
          break;

      }

      if (timers.Count > 0) {
        foreach (var timer in timers.ToList()) { // Clone the list to avoid modification issues during enumeration
          // The end time is StartTime plus the duration, shown in 12-hour form such as "03:45:10
          // PM". The payload is the DispatcherTimer, which Select and Focus use to find and stop
          // the timer.
          var endTime = timer.StartTime.Add(timer.Duration.ToTimeSpan());
          var endTimeString = endTime.ToString("hh:mm:ss tt");

          var reply2 = new RReply($"{FormatTimeSpan(timer.Duration)} timer expiring at {endTimeString}", null, ReactionIcon, RPriority.Normal, timer.Timer, this, RAction.Focus);
          targetList.Add(reply2);
        }
      }

    }

    /// <summary>
    /// Dispatches on payload type. A DispatcherTimer comes from a running-timer reply and is
    /// stopped and removed. A TimerDuration comes from a set-timer reply and starts a new timer.
    /// </summary>
    public override bool Select(RReply reply) {

      object payload = reply.payload;

      if (payload is DispatcherTimer dt) {

        TimerData timerData = timers.FirstOrDefault(t => t.Timer == dt);
        if (timerData != null) {
          var timer = dt;
          timer.Stop();
          timers.Remove(timerData);
        }

      } else {

        var duration = reply.payload as TimerDuration;

        if (duration != null) {

          if (reply.title == "Stops all active timers.") {
            Stop();
          } else {
            Log.Info($"Setting timer with TimerDuration: {duration.Hours}h {duration.Minutes}m {duration.Seconds}s");
            // subText carries the reply's label, and "timer" is stored as the original input.
            StartTimer(duration, reply.subText, "timer");
          }

        }

      }

      return true;
    }

    /// <summary>
    /// Accepts "H:M:S" with one or two digits per part, "XhYmZs" with any part left out, or a plain
    /// integer taken as minutes. It returns null otherwise, or when a number is too large for int.
    /// An empty string matches the letter form and yields 0h0m0s. Example: "0:75:90" becomes 76m30s
    /// and then 1h16m30s.
    /// </summary>
    internal static TimerDuration ParseTimeString(string timeString) {
      timeString = timeString.ToLowerInvariant().Trim();

      try {
        // Handle HH:mm:ss format
        int hours = 0, minutes = 0, seconds = 0;
        
        var colonMatch = Regex.Match(timeString, @"^(\d{1,2}):(\d{1,2}):(\d{1,2})$");
        if (colonMatch.Success) {
          hours = int.Parse(colonMatch.Groups[1].Value);
          minutes = int.Parse(colonMatch.Groups[2].Value);
          seconds = int.Parse(colonMatch.Groups[3].Value);
        } else {
          // Parse XhYmZs format, allowing any missing components to be 0
          var letterMatch = Regex.Match(timeString, @"^(?:(\d+)h)?(?:(\d+)m)?(?:(\d+)s)?$");
          if (letterMatch.Success) {
            if (letterMatch.Groups[1].Success) hours = int.Parse(letterMatch.Groups[1].Value);
            if (letterMatch.Groups[2].Success) minutes = int.Parse(letterMatch.Groups[2].Value);
            if (letterMatch.Groups[3].Success) seconds = int.Parse(letterMatch.Groups[3].Value);
          } else if (int.TryParse(timeString, out int plainMinutes)) {
            // Plain number is taken as minutes
            minutes = plainMinutes;
          } else {
            // Invalid format
            return null;
          }
        }

        // Validate maximum time limit (99h 59m 59s)
        // First, handle seconds overflow into minutes
        minutes += seconds / 60;
        seconds %= 60;
        
        // Then handle minutes overflow into hours
        hours += minutes / 60;
        // Example: "2h90m" moves 90 minutes into hours, giving 3h30m.
        minutes %= 60;
        
        // Final check: if total time still exceeds 99h 59m 59s, cap it
        if (hours > 99) {
          // Past 99 hours the whole duration is pinned to 99h59m59s, e.g. "150h", or "6000m" which
          // normalizes to 100 hours.
          hours = 99;
          minutes = 59;
          seconds = 59;
        } else {
          var totalTimeSpan = new System.TimeSpan(hours, minutes, seconds);
          var maxTimeSpan = new System.TimeSpan(99, 59, 59);
          
          if (totalTimeSpan > maxTimeSpan) {
            hours = 99;
            minutes = 59;  
            seconds = 59;
          }
        }

        return new TimerDuration(hours, minutes, seconds);
      } catch (Exception) {
        // Reached when int.Parse overflows on a long digit run, such as "99999999999h".
        return null;
      }
    }

    /// <summary>
    /// Leading zero units are dropped: 45 seconds gives "45s", 2m0s gives "2m 0s", and 1h0m5s gives
    /// "1h 0m 5s".
    /// </summary>
    private string FormatTimeSpan(TimerDuration duration) {
      string result = "";
      
      if (duration.Hours > 0) result += $"{duration.Hours}h ";
      if (duration.Minutes > 0 || duration.Hours > 0) result += $"{duration.Minutes}m ";
      result += $"{duration.Seconds}s";
      
      return result;
    }

    public override void OnPrefChanged(string prefName) {
    }

    protected override IRControlPanel CreateControlPanel() {
      return new ReactionTimerCP(this);
    }

    protected override RPrefsBase CreatePrefs() {
      return new ReactionTimerPrefs();
    }

    public override List<RFocusFunction> Focus(RReply reply) {

      var timer = reply.payload as DispatcherTimer;

      if (timer != null) {

        var functions = new List<RFocusFunction>();
        // The "Stop timer" action calls StopTimer with this timer as its argument.
        functions.Add(new RFocusFunction("Stop timer", new EventDelegate(this, nameof(StopTimer), new object[] { timer })));

        return functions;
      }

      // No functions when payload is not a DispatcherTimer
      return new List<RFocusFunction>();
    }

    /// <summary>
    /// Same removal as the DispatcherTimer branch of Select. A timer that already fired is no
    /// longer in timers and is left alone.
    /// </summary>
    private void StopTimer(DispatcherTimer timer) {

      TimerData timerData = timers.FirstOrDefault(t => t.Timer == timer);
      if (timerData != null) {
        timerData.Timer.Stop();
        timers.Remove(timerData);
      }

    }

  }

}
