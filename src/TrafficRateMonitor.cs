/*
 * Measures byte throughput as an overall rate since construction and as a current rate over a
 * sliding window. Each CountTraffic call adds bytes atomically and then recalculates. The window
 * is a dictionary of 50 time buckets keyed by step index since start, and old buckets are pruned
 * on every calculation. Both rates are recomputed together and raise PropertyChanged for
 * CurrentRate and TotalRate. Stop freezes both clocks and runs one last calculation with zero
 * bytes.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.ComponentModel;

namespace DaldeLia
{
  public class TrafficRateMonitor : INotifyPropertyChanged
  {
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    private readonly Stopwatch _upTime = Stopwatch.StartNew();
    private readonly Stopwatch _idleTime = Stopwatch.StartNew();
    private readonly uint CurrentAvgSteps = 50;
    private readonly Dictionary<long, long> CurrentAvgBuffer = new Dictionary<long, long>();

    private long _totalBytes = 0;
    private double _totalRate;
    private double _currentRate;

    public event PropertyChangedEventHandler PropertyChanged;

    public bool CountBefore { get; }
    public uint CurrentAvgStepMillis { get; }
    public long TotalBytes => _totalBytes;
    public TimeSpan UpTime => _upTime.Elapsed;
    public TimeSpan IdleTime => _idleTime.Elapsed;
    public double TotalRate => _totalRate;
    public double CurrentRate => _currentRate;

    public TrafficRateMonitor(bool countBefore = true, uint currentAvgMillis = 10000)
    {
      this.CountBefore = countBefore;
      // The window is split into CurrentAvgSteps buckets using integer division, so the default
      // 10000 ms gives 200 ms buckets and 10030 ms also gives 200 ms.
      this.CurrentAvgStepMillis = currentAvgMillis / CurrentAvgSteps;
    }

    public void CountTraffic(long count)
    {
      var total = Interlocked.Add(ref _totalBytes, count);
      Calculate(total, count);
      // Restarted after every count, so IdleTime is the time since the last reported traffic.
      _idleTime.Restart();
    }

    private void Calculate(long total, long current)
    {      
      // The current bucket index. For example, uptime 12345 ms / 200 = 61, so outdatedStep = 11
      // and buckets 12..61 remain, which is 50 buckets.
      var upTimeSteps = (long)UpTime.TotalMilliseconds / CurrentAvgStepMillis;
      var outdatedStep = upTimeSteps - CurrentAvgSteps;
      long currentTotalSinceBegin = 0;
 
      // Serializes pruning, summing and adding across threads; the rate fields are written after
      // the lock is released.
      lock (((ICollection)CurrentAvgBuffer).SyncRoot)
      {
        //cleanup 
        var obsolete= CurrentAvgBuffer.Keys.Where(k => k <= outdatedStep).ToArray();
        log.Debug($"Removing outdated steps: {string.Join(", ", obsolete)}");
        foreach (var s in obsolete)
          CurrentAvgBuffer.Remove(s);

        currentTotalSinceBegin = CurrentAvgBuffer.Values.Sum();
        //add current step
        CurrentAvgBuffer[upTimeSteps] = CurrentAvgBuffer.GetValueOrDefault(upTimeSteps) + current;

        // With CountBefore set, the bytes just reported are excluded from both rates of this call
        // and only count toward later calls.
        if (!CountBefore)
          currentTotalSinceBegin += current;
      }

      if (upTimeSteps < CurrentAvgSteps)
      {
        _currentRate = currentTotalSinceBegin/ UpTime.TotalSeconds;
      }
      else
      {
        // Divides by the time since the oldest kept bucket began: 12.345 s - (11 + 1) * 200 / 1000
        // = 9.945 s.
        var upTimeSecondsAdjusted = UpTime.TotalSeconds -((outdatedStep + 1) * CurrentAvgStepMillis / 1000.0);
        _currentRate = currentTotalSinceBegin / upTimeSecondsAdjusted;        
      }

      if (CountBefore)
        _totalRate = (total - current) / _upTime.Elapsed.TotalSeconds;
      else
        _totalRate = total / _upTime.Elapsed.TotalSeconds;

      OnPropertyChanged(nameof(CurrentRate));
      OnPropertyChanged(nameof(TotalRate));
    }

    public void Stop()
    {
      _upTime.Stop();
      _idleTime.Stop();
      // The clocks are stopped first, so this final recalculation uses the frozen uptime and adds
      // no bytes.
      Calculate(Interlocked.Read(ref _totalBytes), 0);
    }

    protected void OnPropertyChanged(string name)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));      
    }
    
  }
}
