// Stand-in for the drawer's hardware library (AccuDrawerCAHardware), which can't be had here. No serial
// port is opened: the drawer itself is simulated, and SerialPortDoorSwitch.SetDoor is the hand that
// moves it.
using System;
using System.Collections.Generic;
using System.Threading;
using ValviVik.ATR.Hardware;

namespace AccuDrawerCAHardware
{
    /// <summary>
    /// A timed lock: Unlock opens it for UnlockTime milliseconds, then it locks again by itself.
    /// </summary>
    public class CADoorLock : IDisposable
    {
        private readonly object _stateLock = new object();
        private LockState _state = LockState.Closed;
        private Timer _relockTimer;

        public string ComPort { get; set; }
        public int UnlockTime { get; set; }

        public event Action<LockState> LockStateChanged;

        public void Initialize()
        {
            _relockTimer = new Timer(_ => Lock());
        }

        public void Lock()
        {
            _relockTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            SetState(LockState.Closed);
        }

        public void Unlock()
        {
            SetState(LockState.Open);
            _relockTimer?.Change(UnlockTime, Timeout.Infinite);
        }

        private void SetState(LockState state)
        {
            lock (_stateLock)
            {
                if (_state == state)
                {
                    return;
                }
                _state = state;
            }
            LockStateChanged?.Invoke(state);
        }

        public void Dispose()
        {
            _relockTimer?.Dispose();
            _relockTimer = null;
        }
    }

    /// <summary>
    /// Reads the drawer's position on its COM port; every switch on a port sees the same drawer.
    /// </summary>
    public class SerialPortDoorSwitch : IDisposable
    {
        private static readonly Dictionary<string, SwitchState> _positions = new Dictionary<string, SwitchState>();
        private static readonly List<SerialPortDoorSwitch> _listening = new List<SerialPortDoorSwitch>();

        public string ComPort { get; set; }

        public event Action<SwitchState> DoorSwitch;

        /// <summary>
        /// The physical drawer: moves it and, when its position changes, tells the switches on its port.
        /// </summary>
        public static void SetDoor(string comPort, SwitchState position)
        {
            List<SerialPortDoorSwitch> switches;
            lock (_positions)
            {
                var old = _positions.TryGetValue(comPort, out var known) ? known : SwitchState.Closed;
                _positions[comPort] = position;
                if (old == position)
                {
                    return;
                }
                switches = _listening.FindAll(s => s.ComPort == comPort);
            }
            foreach (var doorSwitch in switches)
            {
                doorSwitch.DoorSwitch?.Invoke(position);
            }
        }

        public void Initialize()
        {
            lock (_positions)
            {
                _listening.Add(this);
            }
        }

        public bool IsDoorOpen()
        {
            lock (_positions)
            {
                return _positions.TryGetValue(ComPort, out var position) && position == SwitchState.Open;
            }
        }

        public void Dispose()
        {
            lock (_positions)
            {
                _listening.Remove(this);
            }
        }
    }

    public class SerialPortAlarm
    {
        public string ComPort { get; set; }
        public int OpenAlarmDelay { get; set; }
        public int OpenAlarmDuration { get; set; }
        public int OpenAlarmInterval { get; set; }

        public void Initialize()
        {
            // The real alarm opens its serial port here; the stand-in has none to open.
        }

        public void PulseAlarm(int duration)
        {
            Console.WriteLine($"Alarm on {ComPort}: pulse of {duration} ms");
        }
    }
}
