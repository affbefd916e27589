// Stand-in for the kiosk host program (ValviVik.ATR.*), which can't be had here: only the types and
// members that the plug-in, the example and the tests call. Screens are names only, and the host's
// database, sync and UI are not rebuilt; what they would decide is a value a test or the example sets.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO.Ports;
using System.Linq;
using ValviVik.ATR.Controls.UIController;
using ValviVik.ATR.Data;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.MachineManagement.Hardware;

namespace CommonResources
{
    public static class ATRMessage
    {
        public static string The_drawer_is_not_completely_closed_Please_push_it_in_completely
        {
            get { return "The drawer is not completely closed. Please push it in completely."; }
        }
    }
}

namespace ValviVik.ATR.Data
{
    public class STATION
    {
    }
}

namespace ValviVik.ATR.Hardware
{
    public enum SwitchState { Open, Closed }

    public enum LockState { Open, Closed }

    public enum IssueMode { UserChosen }

    public interface ISettingsHelper
    {
        ApplicationSettingsBase GetCribSettings(int crib, Type machineType);
    }

    public interface IProvideSettingsChoices
    {
        bool IsReadOnly(string propertyName);
        IEnumerable<SettingChoice> GetChoices(string propertyName);
    }

    public class SettingChoice
    {
        public SettingChoice(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }
}

namespace ValviVik.ATR.Hardware.MachineSpecificBL
{
    public interface IIssue
    {
        bool Issue(string cribBin, int quantity, int currentBinQty);
    }

    public interface IReturn
    {
        bool Return(string bin, int returnQuantity);
    }
}

namespace ValviVik.ATR.MachineManagement.MachineSpecificBL
{
    public interface IStockable
    {
        Dictionary<string, int> Stock(Dictionary<string, int> binQuanties);
    }

    public interface IAdjust
    {
        bool Adjust(string cribBin, int newQuantity);
    }

    public interface ICount
    {
    }
}

namespace ValviVik.ATR.MachineManagement
{
    /// <summary>
    /// The name the host lists a machine type under.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class FriendlyNameAttribute : Attribute
    {
        public FriendlyNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public interface IMachine
    {
        void Initialize();
        IMachineHardwareInterface HardwareInterface { get; set; }
        int Crib { get; set; }
        int CribType { get; }
    }

    public static class Utilities
    {
        public static List<SettingChoice> GetAvailableComPorts()
        {
            return SerialPort.GetPortNames().Select(p => new SettingChoice(p)).ToList();
        }
    }
}

namespace ValviVik.ATR.MachineManagement.UIStates
{
    public delegate void CustomScreenFlow(ref Dictionary<States, Dictionary<Transitions, Action>> transitionTable);
}

namespace ValviVik.ATR.MachineManagement.Hardware
{
    public delegate void HardwareEventHandler(object sender, HardwareStatus status);

    public enum HardwareStatus { OK }

    public interface IMachineHardwareInterface
    {
    }

    public interface ILockable
    {
        void Lock();
        void Unlock();
        int UnlockTime { get; set; }
        event Action<LockState> LockStateChanged;
    }

    public interface IOpenable
    {
        bool Open(string bin);
        bool OpenAll();
        int NumberOfOpenables { get; }
    }

    public interface IDoorSwitch
    {
        event Action<SwitchState> DoorSwitch;
        bool IsDoorOpen();
    }

    public interface IAlarm
    {
        void PulseAlarm(int duration);
    }

    public interface IShowCheckoutItems
    {
    }

    public class MachineManager
    {
        public static MachineManager GlobalManager { get; set; } = new MachineManager();

        private readonly object _errorLock = new object();
        private string _lastError;
        private readonly Dictionary<(int, string), int> _stock = new Dictionary<(int, string), int>();

        public event Action<SwitchState> DoorSwitch;

        /// <summary>
        /// The host's start of a machine: crib, hardware, door switch hand-on, then the screen flow.
        /// </summary>
        public void Start(ValviVik.ATR.MachineManagement.IMachine machine, int crib)
        {
            machine.Crib = crib;
            machine.Initialize();
            if (machine.HardwareInterface is IDoorSwitch doorSwitch)
            {
                doorSwitch.DoorSwitch += state =>
                {
                    // A moved drawer ends a run of repeated errors, so the next wait reports again.
                    _lastError = null;
                    DoorSwitch?.Invoke(state);
                };
            }
            Global.LoadTransitions();
        }

        public void OnMachineError(string message, Exception error)
        {
            // The drawer's wait loops raise the same error on every pass: it is shown once a run.
            lock (_errorLock)
            {
                if (message == _lastError)
                {
                    return;
                }
                _lastError = message;
            }
            Console.WriteLine($"ERROR: {message} ({error.Message})");
        }

        public static void OnLogEvent(object sender, string message)
        {
            Console.WriteLine(message);
        }

        public static void OnDebugLogEvent(object sender, string message)
        {
        }

        public Dictionary<string, int> StandardStock(Dictionary<string, int> binQuantities, int crib)
        {
            var result = new Dictionary<string, int>();
            foreach (var bin in binQuantities)
            {
                _stock.TryGetValue((crib, bin.Key), out var quantity);
                result[bin.Key] = _stock[(crib, bin.Key)] = quantity + bin.Value;
            }
            return result;
        }
    }
}

namespace ValviVik.ATR.Controls.Screens
{
    public class TakeScreen
    {
    }

    public class CostCentersGridScreen
    {
    }

    public class TransactionScreen
    {
    }

    public class NonRFIDItemsOut
    {
    }
}

namespace ValviVik.ATR.Controls.UIController
{
    public enum States { Authenticate, TakeScreen }

    public enum Transitions { LoginAccepted, ToShoppingList, EXIT_SHOW_FIND_ITEMS, EXIT_SHOW_NOTES, ToShowNRIOut, CHECK_LIMITS_FAILED }

    public static class Global
    {
        private static Dictionary<States, Dictionary<Transitions, Action>> _transitionTable;

        public static ValviVik.ATR.MachineManagement.UIStates.CustomScreenFlow CustomScreenFlowDelegate { get; set; }
        public static States CurrentState { get; set; } = States.Authenticate;
        public static Type CurrentScreen { get; set; }
        public static bool LogoutEnabled { get; private set; } = true;

        // What the host's user tables and red flag limits would answer for the current employee.
        public static Func<bool> UserTableValuesOk = () => true;
        public static Func<bool> CheckRedFlagLimits = () => true;

        public static void LoadTransitions()
        {
            Action toTakeScreen = () => SwitchScreens(typeof(ValviVik.ATR.Controls.Screens.TakeScreen));
            Action limitsFailed = () => MachineManager.OnLogEvent(null, "Red flag limits failed");
            _transitionTable = new Dictionary<States, Dictionary<Transitions, Action>>
            {
                [States.Authenticate] = new Dictionary<Transitions, Action>
                {
                    [Transitions.LoginAccepted] = toTakeScreen,
                    [Transitions.ToShoppingList] = toTakeScreen,
                    [Transitions.CHECK_LIMITS_FAILED] = limitsFailed,
                },
                [States.TakeScreen] = new Dictionary<Transitions, Action>
                {
                    [Transitions.ToShoppingList] = toTakeScreen,
                    [Transitions.CHECK_LIMITS_FAILED] = limitsFailed,
                },
            };
            CustomScreenFlowDelegate?.Invoke(ref _transitionTable);
        }

        public static void TransitionState(States state, Transitions transition)
        {
            if (_transitionTable != null && _transitionTable[state].TryGetValue(transition, out var handler))
            {
                handler();
            }
            else
            {
                MachineManager.OnLogEvent(null, $"State {state} has no transition {transition}");
            }
        }

        public static void SwitchScreens(Type screen, bool clearHistory = false)
        {
            MachineManager.OnLogEvent(null, $"Screen: {screen.Name}");
            CurrentScreen = screen;
            if (Enum.TryParse(screen.Name, out States state))
            {
                CurrentState = state;
            }
        }

        public static void SetLogoutEnabled(bool enabled)
        {
            LogoutEnabled = enabled;
        }

        public static void ShowFindItems()
        {
            MachineManager.OnLogEvent(null, "Showing find items");
        }

        public static void ShowNotes()
        {
            MachineManager.OnLogEvent(null, "Showing notes");
        }

        public static void TakeScreenIssue()
        {
            MachineManager.OnLogEvent(null, "Issuing the take screen's items");
        }
    }
}

namespace ValviVik.ATR.BOL
{
    public class ATRLiteManager
    {
        public static ATRLiteManager Global { get; set; } = new ATRLiteManager();

        public string CurrentEmployee { get; set; }
        public bool SuspendSync { get; set; }
        public Func<List<STATION>> TakeAfterIssue { get; set; }

        // What the host's access rules would answer for the current employee.
        public Func<bool, bool> CheckTriggerAccess = showMessage => true;
        public Func<bool> IsCribAccessible = () => true;
    }
}

namespace ValviVik.ATR.BOL.Properties
{
    /// <summary>
    /// The host's shared options that the plug-in sets and reads.
    /// </summary>
    public class Settings
    {
        public static Settings Default { get; set; } = new Settings();

        public bool OpenOnAuthentication, AllowMultiReturns, LogEmployeeEvent, TakeScreenShoppingList, ShowNonRFIDItemsOut,
            TransHistoryFirst, CostCentersFirst, EnforceDoorRestrictions, AllowOfflineReturn, ShowOpenButtonOnReturn,
            AllowReturnToLost, ShowLostItems;
    }
}
