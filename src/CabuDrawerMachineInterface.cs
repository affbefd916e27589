/*
 * Wraps a serial door lock, door switch and alarm behind the machine hardware interfaces for one
 * drawer. The constructor creates the devices and re-raises the lock and switch events as its own.
 * Initialize must run after Crib is set: it loads that crib's settings, assigns COM ports and
 * initializes the devices, setting the alarm up only when settings ask for it. Open, OpenAll and
 * the unlock-on-close path all go through Unlock, which waits for the drawer to be closed before
 * commanding the lock.
 */
using System;
using AccuDrawerCAHardware;
using ValviVik.ATR.Data;
using ValviVik.ATR.MachineManagement.Hardware;
using ValviVik.ATR.BOL;
using CommonResources;
using ValviVik.ATR.Hardware;
using System.IO.Ports;
using System.Runtime.CompilerServices;

namespace CabuDrawerMachine
{
    public class CabuDrawerMachineInterface : ILockable, IOpenable, IDoorSwitch, IAlarm, IMachineHardwareInterface, IShowCheckoutItems, IDisposable
                                            
    {

        public CabuDrawerMachineInterface(bool unlockOnClose)
        {
            _unlockOnClose = unlockOnClose;
            _lock = new AccuDrawerCAHardware.CADoorLock();
            _lock.LockStateChanged += new Action<LockState>(_lock_LockStateChanged);
            _switch = new AccuDrawerCAHardware.SerialPortDoorSwitch();
            _switch.DoorSwitch += new Action<SwitchState>(_switch_DoorSwitch);
            _alarm = new AccuDrawerCAHardware.SerialPortAlarm();
        }

        /// <summary>
        /// The null check skips raising when nothing is subscribed; ECab subscribes here to issue
        /// on unlock.
        /// </summary>
        void _lock_LockStateChanged(LockState obj)
        {
            if (LockStateChanged != null)
            {
                LockStateChanged(obj);
            }
        }

        private AccuDrawerCAHardware.CADoorLock _lock;
        private AccuDrawerCAHardware.SerialPortDoorSwitch _switch;
        private AccuDrawerCAHardware.SerialPortAlarm _alarm;
        private bool _unlockOnClose;

        public event Action<LockState> LockStateChanged;


        public void Lock()
        {
            _lock.Lock();
        }

        /// <summary>
        /// Busy-waits with no delay while the switch reports open, raising the machine error on
        /// every pass, so a drawer left open blocks the caller here.
        /// </summary>
        public void Unlock()
        {
            while (IsDoorOpen())
            {
                MachineManager.GlobalManager.OnMachineError(CommonResources.ATRMessage.The_drawer_is_not_completely_closed_Please_push_it_in_completely, new Exception("Drawer Open"));
                MachineManager.OnDebugLogEvent(this, "Door still open...waiting");
            }
            _lock.Unlock();
        }

        public int UnlockTime
        {
            get
            {
                return _lock.UnlockTime;
            }
            set
            {
                _lock.UnlockTime = value;
            }
        }

        public event HardwareEventHandler ReportStatus;

        CabuDrawerMachine.Properties.Settings _settings;
        public void Initialize()
        {
            // With as, a settings object of another type gives null, and the next line then throws
            // NullReferenceException.
            _settings = CabuDrawerMachine.Properties.Settings.Default.GetCribSettings(Crib, typeof(CabuDrawer)) as CabuDrawerMachine.Properties.Settings;
            
            _switch.ComPort = _settings.SwitchComPort;
            _switch.Initialize();

            UnlockTime = _settings.DoorUnlockTime;
            _lock.ComPort = _settings.LockComPort;
            _lock.Initialize();

            //if our settings say we need some alarm functionality
            if (_settings.IssueReturnAlarm || (_settings.OpenAlarmInterval > 0 && _settings.OpenAlarmDuration > 0 && _settings.OpenAlarmDelay > 0))
            {
                // The alarm shares the lock's COM port. It is set up when IssueReturnAlarm is on
                // or all three open-alarm values are positive; for example interval 5, duration 2,
                // delay 0 skips it unless IssueReturnAlarm is set.
                _alarm.ComPort = _settings.LockComPort;
                _alarm.OpenAlarmDelay = _settings.OpenAlarmDelay;
                _alarm.OpenAlarmDuration = _settings.OpenAlarmDuration;
                _alarm.OpenAlarmInterval = _settings.OpenAlarmInterval;
                _alarm.Initialize();
            }
        }


        /// <summary>
        /// Reports OK for every bin without asking the hardware.
        /// </summary>
        public HardwareStatus QueryStatus(string cribBin)
        {
            return HardwareStatus.OK;
        }

        public void Dispose()
        {
            _lock.Dispose();
            _switch.Dispose();
        }

        #region IOpenable Members

        /// <summary>
        /// The bin is ignored because the drawer is the only openable.
        /// </summary>
        public bool Open(string bin)
        {
            if (!IsDoorOpen())
            {
                Unlock();
            }
            return true;
        }

        public bool OpenAll()
        {
            if (!IsDoorOpen())
            {
                Unlock();
            }
            return true;
        }

        public int NumberOfOpenables
        {
            get { return 1; }
        }

        #endregion

        #region IDoorSwitch Members

        public event Action<SwitchState> DoorSwitch;
        /// <summary>
        /// Subscribers are notified before any lock or unlock. On a close, Unlock's wait loop ends
        /// at once because the switch has just reported closed.
        /// </summary>
        protected virtual void _switch_DoorSwitch(SwitchState obj)
        {
            if (DoorSwitch != null)
            {
                DoorSwitch(obj);
            }
            // With unlockOnClose, opening the drawer locks it, and closing it while an employee
            // is logged in unlocks it again.
            if (_unlockOnClose)
            {
                if (obj == SwitchState.Open)
                {
                    Lock();
                }
                else
                {
                    if (!String.IsNullOrEmpty(ATRLiteManager.Global.CurrentEmployee))
                    {
                        Unlock();
                    }
                }
            }
        }

        public bool IsDoorOpen()
        {
            return _switch.IsDoorOpen();
        }

        #endregion

        #region IMachine Members

        public int Crib { get;
            internal set; }

        #endregion

        #region IAlarm Members

        /// <summary>
        /// Depends on Initialize having loaded _settings; with IssueReturnAlarm on, Initialize has
        /// also set the alarm up.
        /// </summary>
        public void PulseAlarm(int duration)
        {
            if(_settings.IssueReturnAlarm && _alarm != null)
            {
                _alarm.PulseAlarm(duration);
            }
        }

        #endregion
    }
}
