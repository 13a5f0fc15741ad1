/*
 * Tracks a ushort analog level between Min and Max. The level changes by pressing (Raise or Lower
 * steps once, then repeats on a timer until release), by setting it (updateAnalog) or by a timed
 * ramp toward a target (Ramp). Every change happens under locker and bumps tokenChanged, and
 * SOLNOTECRaiseEvent then delivers the newest value to onAnalog subscribers outside the lock.
 * Starting any motion or calling Stop increments curToken and disposes the running timer. Each
 * timer callback checks the token it captured, so a callback from an older motion does nothing.
 * Static helpers convert between percentages and the 0 to 65535 Crestron range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace SOLNOTEC.Support
  {
  public class SOLNOTECAnalog : IDisposable
    {
    /// <summary>
    /// Backing delegate for onAnalog, updated only through the lock-free add and remove accessors.
    /// </summary>
    private SOLNOTECAnalogChanged delAnalog;

    public Action<string, Exception> onException;

    public const ushort Crestron0Percent = 0;                       // Useful constant for working with Crestron indexes
    /// <summary>
    /// 1% is 658, so 99% is 99 × 658 = 65142; only 100% is pinned to 65535.
    /// </summary>
    public const ushort Crestron1Percent = 658;
    public const ushort Crestron99Percent = 65142;
    public const ushort Crestron100Percent = 65535;

    private ushort value;
    private ushort minimum;
    private ushort maximum;
    /// <summary>
    /// Both are timer intervals in milliseconds: the repeat step and the delay before repeating
    /// starts.
    /// </summary>
    private ushort incr;
    private ushort wait;

    private System.Timers.Timer timer;
    /// <summary>
    /// curToken identifies the current motion. tokenChanged and tokenSent count changes made and
    /// changes delivered. raising marks a thread that is delivering.
    /// </summary>
    private int curToken;
    private int tokenChanged;
    private int tokenSent;
    private int raising;

    private readonly object locker = new object();

    /// <summary>
    /// Defaults are a 0 to 100 range with a 250 ms hold delay and then 100 ms steps.
    /// </summary>
    public SOLNOTECAnalog()
      {
      Min = 0;
      Max = 100;

      incrementTimer = 100;
      startTimer = 250;
      }

    public event SOLNOTECAnalogChanged onAnalog
      {
      add
        {
        SOLNOTECAnalogChanged d1;
        SOLNOTECAnalogChanged d2;

        d1 = delAnalog;
        // Retries until no other thread replaced delAnalog between the read and the swap, so
        // concurrent subscribes do not drop each other.
        do
          {
          d2 = d1;

          SOLNOTECAnalogChanged d3 = (SOLNOTECAnalogChanged)Delegate.Combine(d2, value);
          d1 = System.Threading.Interlocked.CompareExchange<SOLNOTECAnalogChanged>(ref delAnalog, d3, d2);
          } while (d1 != d2);
        }

      remove
        {
        SOLNOTECAnalogChanged d1;
        SOLNOTECAnalogChanged d2;

        d1 = delAnalog;
        // Same compare-and-swap retry as add, so concurrent unsubscribes are not lost.
        do
          {
          d2 = d1;

          SOLNOTECAnalogChanged d3 = (SOLNOTECAnalogChanged)Delegate.Remove(d2, value);
          d1 = System.Threading.Interlocked.CompareExchange<SOLNOTECAnalogChanged>(ref delAnalog, d3, d2);
          } while (d1 != d2);
        }
      }

    //-------------------------------------------------

    public ushort Min
      {
      get { return minimum; }
      set { minimum = value; }
      }

    public ushort Max
      {
      get { return maximum; }
      set { maximum = value; }
      }

    public ushort incrementTimer
      {
      get { return incr; }
      set { incr = value; }
      }

    public ushort startTimer
      {
      get { return wait; }
      set { wait = value; }
      }

    //-------------------------------------------------
    // value is the last set analog value internally.
    // Clients should not set the value without question or the component won't work properly.

    public ushort uShortValue
      {
      // Setting through here does not bump tokenChanged, so no event is raised for it.
      get { lock (locker) { return value; } }
      set { lock (locker) { this.value = value; } }
      }

    //-------------------------------------------------

    public override string ToString()
      {
      return string.Format("{0} with uShortValue = {1}", base.ToString(), uShortValue);
      }

    //-------------------------------------------------

    public void Raise(bool press)
      {
      // A press starts stepping; a release stops it and leaves the level at the last step reached.
      if (press)
        SOLNOTECRunHandler(true);

      else
        Stop();
      }

    public void Lower(bool press)
      {
      if (press)
        SOLNOTECRunHandler(false);

      else
        Stop();
      }

    /// <summary>
    /// This call does not cancel a running ramp or repeat; the next timer tick continues from the
    /// new value.
    /// </summary>
    public void updateAnalog(ushort analog)
      {
      lock (locker)
        { setUshort(analog); }

      SOLNOTECRaiseEvent();
      }

    public void Stop()
      {
      lock (locker)
        { newToken(); }
      }

    /// <summary>
    /// Dispose only stops the timer; subscribers stay attached.
    /// </summary>
    public void Dispose()
      {
      Stop();
      }

    //-------------------------------------------------

    public void Ramp(ushort target)
      {
      bool reached = false;

      lock (locker)
        {
        // Cancels any running press or ramp before the new target is measured.
        newToken();

        ushort current = this.value;
        // An equal target is still set so that tokenChanged moves and subscribers get the value
        // again.
        if (target == current)
          {
          this.setUshort(target);
          reached = true;
          }

        else
          {
          // The interval spreads the whole ramp over about two seconds. For a distance of 10,
          // inter is 200 ms, repeat is 1, and 10 ticks reach the target.
          double inter = 2000.0 / Math.Abs(target - current);
          int repeat = 1;                                        // Default - send every step, every 2 seconds total for all increments

          if (inter < 150)                                       // particularly for longer ramps, don't set small intervals
            {
            // For a distance of 1000, inter is 2 ms, so repeat becomes round(75) + 1 = 76 steps
            // per 150 ms tick. That takes about 14 ticks, or roughly 2.1 s.
            repeat = (int)Math.Round(150.0 / inter) + 1;         // limit rate but don't lose resolution
            inter = 150.0;
            }

          bool up = target > current;
          int token = curToken;

          timer = new System.Timers.Timer(inter) { AutoReset = true };
          timer.Elapsed += delegate
            {
            lock (locker)
              {
              // A callback from an older ramp returns here once Stop or a new motion has bumped
              // curToken.
              if (token != curToken)
                return;

              bool more = true;
              for (int step = 0; more && (step < repeat); step++)
                more = updateValue(up) && (value != target);

              // Bumping the token disposes this ramp's timer once it is finished.
              if (!more)
                newToken();
              }

            SOLNOTECRaiseEvent();
            };
          timer.Start();
          }
        }

      // The event for an unchanged target is raised only after the lock is released.
      if (reached)
        SOLNOTECRaiseEvent();
      }
    //-------------------------------------------------

    public static ushort ToCrestron(int percentage)                    // converts 0-100% into Crestron's 16bit values
      {
      // Out-of-range input is clamped. For example, 50 gives 50 × 658 = 32900.
      if (percentage <= 0)
        return Crestron0Percent;

      if (percentage >= 100)
        return Crestron100Percent;

      return (ushort)(percentage * Crestron1Percent);
      }

    public static ushort FromCrestron(ushort percentage)                // converts Crestron analog to integer percentage
      {
      if (percentage == Crestron100Percent)
        return 100;

      // Rounds to the nearest percent. For example, 32900 / 658 = 50.0 plus 0.5 truncates to 50,
      // and 65142 gives 99.
      return (ushort)((percentage / (float)Crestron1Percent) + 0.5f);
      }

    public static short Scale(short value, short inLow, short inHigh, short outLow, short outHigh)       // scales short value in given range to value in given range.
      {                                                                 // Useful for Ramp() inputs as they expect Crestron analog input.
      // An empty input range would divide by zero, so outLow is returned.
      if (inHigh == inLow)
        return outLow;

      // Linear mapping with truncation. For example, 5 in 0..10 mapped to 0..100 gives 0.5 × 100 +
      // 0 = 50.
      return (short)(((value - inLow) / (float)(inHigh - inLow) * (outHigh - outLow)) + outLow);
      }

    public ushort IncrementCrestron(ushort percentage)
      {
      // Never passes Max, so a value already at Max comes back unchanged.
      if (percentage < Max)
        percentage++;

      return percentage;
      }

    public ushort DecrementCrestron(ushort percentage)
      {
      // Never goes below Min, so a value already at Min comes back unchanged.
      if (percentage > Min)
        percentage--;

      return percentage;
      }

    //-------------------------------------------------

    private void SOLNOTECRunHandler(bool up)
      {
      lock (locker)
        {
        newToken();

        // The first step is taken at once. When the level is already at the limit, updateValue
        // reports false and no timer starts.
        if (updateValue(up))
          {
          int token = curToken;

          // AutoReset is off, so each tick rearms the timer itself and repeating stops as soon as
          // a step hits the limit.
          timer = new System.Timers.Timer(Math.Max(startTimer, (ushort)1)) { AutoReset = false };       // While timers can't do zero, Source & VolumeFrame do use zero
          timer.Elapsed += delegate
            {
            lock (locker)
              {
              if (token != curToken)
                return;

              // The timer is rearmed at incrementTimer only while a further step is possible. The
              // null check covers a timer already released by newToken.
              if (updateValue(up) && (timer != null))
                {
                timer.Interval = Math.Max(incrementTimer, (ushort)1);
                timer.Start();
                }
              }

            SOLNOTECRaiseEvent();
            };

          timer.Start();
          }
        }

      // Delivers the first step even when no timer was started.
      SOLNOTECRaiseEvent();                    // Outside locker call
      }

    /// <summary>
    /// Moves one unit and reports whether another step in the same direction remains possible. With
    /// Max 100, stepping up from 99 sets 100 and returns false.
    /// </summary>
    private bool updateValue(bool up)
      {
      ushort current = value;        // Optimize the read

      ushort target;

      if (up)
        target = (current < Max) ? (ushort)(current + 1) : Max;           // add a tad of clarity by using short ternary method
      else
        target = (current > Min) ? (ushort)(current - 1) : Min;

      setUshort(target);

      if (!up)
        return target > Min;

      return target < Max;
      }

    /// <summary>
    /// Bumping tokenChanged is what makes SOLNOTECRaiseEvent deliver the value.
    /// </summary>
    private void setUshort(ushort v)        // Assumes token and lock is in hand!
      {
      value = v;
      tokenChanged++;
      }

    // Currently this is called while owing a lock

    private void newToken()
      {
      // Any timer callback that captured the previous value now returns without acting.
      curToken++;

      if (timer != null)
        {
        timer.Stop();
        timer.Dispose();
        timer = null;
        }
      }

    // Cleverly keeps another thread from jumping in...

    private void SOLNOTECRaiseEvent()               // Called without locking!
      {
      for (; ; )
        {
        // Only one thread delivers at a time. A thread that finds raising already set returns,
        // relying on the deliverer to pick up its change.
        if (System.Threading.Interlocked.CompareExchange(ref raising, 1, 0) != 0)     // Returns 0 if update kicked off
          return;                                                                     // or 1 if another thread is running.

        ushort dat;

        try
          {
          // Keeps delivering until tokenSent catches up with tokenChanged, so changes made during
          // a handler call are sent too. Intermediate values may be merged into the newest one.
          for (; ; )
            {
            lock (locker)
              {
              if (tokenChanged == tokenSent)
                break;

              tokenSent = tokenChanged;
              dat = value;
              }

            try
              {
              // Invoked outside the lock, so a handler can call back into this object.
              delAnalog?.Invoke(dat);
              }

            catch (Exception ex)
              {
              onException?.Invoke("CPSRaiseEvent(): delAnalog", ex);
              }
            }
          }

        finally
          {
          System.Threading.Volatile.Write(ref raising, 0);    // Write 0 to raising, then check to see if we fell out of above loop,
          }

        lock (locker)                                         // indicating that someone else jumped in.
          {
          // This recheck covers a thread that gave up while raising was still set; without it,
          // that thread's change could go undelivered.
          if (tokenChanged == tokenSent)
            break;
          }
        }
      }
    }
  }
