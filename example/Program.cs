/*
 * Runs a console session against one drawer machine. Main picks the machine type from the plug-in
 * assembly by its FriendlyName, creates it and hooks lock and drawer events to console output. It
 * then starts the machine through MachineManager.GlobalManager for one crib and passes each typed
 * line to Run until input ends or quit is typed. Main stores the machine and crib in static fields
 * that Run and ShowSettings read, so both need Main to have set them. Run checks quantities once,
 * then hands the command to the host's screen flow, the machine's operations, the hardware or the
 * simulated drawer.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Collections.Generic;
using AccuDrawerCAHardware;
using CabuDrawerMachine;
using ValviVik.ATR.BOL;
using ValviVik.ATR.Controls.UIController;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.Hardware.MachineSpecificBL;
using ValviVik.ATR.MachineManagement;
using ValviVik.ATR.MachineManagement.Hardware;
using ValviVik.ATR.MachineManagement.MachineSpecificBL;

namespace Example
{
    /// <summary>
    /// Does the kiosk host's part: finds a machine type by its friendly name, starts it for a crib,
    /// and turns typed commands into the host's calls and the drawer's physical moves.
    /// </summary>
    public static class Program
    {
        private const string Commands = "commands: login NAME | logout | open | close | issue BIN QTY | return BIN QTY | "
            + "stock BIN QTY [BIN QTY ...] | adjust BIN QTY | openbin BIN | go TRANSITION | settings | quit";

        private static IMachine _machine;
        private static int _crib;

        public static int Main(string[] args)
        {
            // With no arguments the machine is "eDrawer Gen2" on crib 1; a second argument that is
            // not an integer makes int.Parse throw before anything starts.
            var name = args.Length > 0 ? args[0] : "eDrawer Gen2";
            _crib = args.Length > 1 ? int.Parse(args[1]) : 1;

            #region Find and start the machine

            // The host lists the machine types of a plug-in by the friendly name they carry.
            var machineTypes = typeof(CabuDrawer).Assembly.GetTypes()
                .Where(t => typeof(IMachine).IsAssignableFrom(t) && t.GetCustomAttribute<FriendlyNameAttribute>(false) != null)
                .ToDictionary(t => t.GetCustomAttribute<FriendlyNameAttribute>(false).Name);
            // The match is exact and case-sensitive, since ToDictionary keys with the default
            // string comparer; two types sharing a friendly name would already have made
            // ToDictionary throw.
            if (!machineTypes.TryGetValue(name, out var machineType))
            {
                Console.WriteLine($"No machine named \"{name}\"; there are: {string.Join(", ", machineTypes.Keys)}");
                return 1;
            }
            // CreateInstance needs a public parameterless constructor; the lock subscription that
            // follows runs before Start, so it relies on that constructor having set
            // HardwareInterface.
            _machine = (IMachine)Activator.CreateInstance(machineType);
            ((ILockable)_machine.HardwareInterface).LockStateChanged += state => Console.WriteLine($"Lock: {state}");
            MachineManager.GlobalManager.Start(_machine, _crib);
            MachineManager.GlobalManager.DoorSwitch += state =>
                Console.WriteLine($"Drawer: {state}; logout {(Global.LogoutEnabled ? "enabled" : "disabled")}");
            Console.WriteLine($"Started {name} on crib {_crib}. {Commands}");

            #endregion

            string line;
            // A line such as "quit now" is not exactly quit once trimmed, so it reaches Run and
            // only prints the command list.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // RemoveEmptyEntries keeps repeated spaces from making empty words; a blank line
                // gives no words and so the default branch.
                Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            }
            ((IDisposable)_machine).Dispose();
            return 0;
        }

        #region Commands

        private static void Run(string[] words)
        {
            var command = words.Length > 0 ? words[0] : "";
            var switchPort = ((CabuDrawerMachine.Properties.Settings)CabuDrawerMachine.Properties.Settings.Default
                .GetCribSettings(_crib, _machine.GetType())).SwitchComPort;
            // For stock only the first quantity is checked here and the loop below parses every
            // pair again: "issue A1 x" stops with the message, while "stock A1 5 B2" stocks A1
            // with 5 and drops the unpaired B2.
            int quantity = 0;
            // Every command that takes quantities takes them after the first bin.
            if (new[] { "issue", "return", "adjust", "stock" }.Contains(command)
                && (words.Length < 3 || !int.TryParse(words[2], out quantity)))
            {
                Console.WriteLine("A bin and a numeric quantity are needed.");
                return;
            }
            switch (command)
            {
                case "login" when words.Length > 1:
                    // The employee is set before the transition starts, and the login thread is
                    // not awaited, so the prompt returns at once and the outcome shows only in the
                    // log.
                    ATRLiteManager.Global.CurrentEmployee = words[1];
                    // Login waits while the drawer is open, and "close" must still be typed then.
                    new Thread(() => Global.TransitionState(States.Authenticate, Transitions.LoginAccepted)).Start();
                    break;
                case "logout":
                    if (!Global.LogoutEnabled)
                    {
                        Console.WriteLine("Logout is disabled.");
                        break;
                    }
                    ATRLiteManager.Global.CurrentEmployee = null;
                    Console.WriteLine("Logged out.");
                    break;
                case "open":
                case "close":
                    // SetDoor raises door switch events only when the position changes, so typing
                    // open twice reports the drawer once.
                    SerialPortDoorSwitch.SetDoor(switchPort, command == "open" ? SwitchState.Open : SwitchState.Closed);
                    break;
                case "issue":
                case "return":
                    // StandardStock with 0 added returns the host's running total without changing
                    // it: with 7 stocked, "issue A1 2" calls Issue("A1", 2, 7).
                    var done = command == "issue"
                        ? ((IIssue)_machine).Issue(words[1], quantity, MachineManager.GlobalManager.StandardStock(new Dictionary<string, int> { [words[1]] = 0 }, _crib)[words[1]])
                        : ((IReturn)_machine).Return(words[1], quantity);
                    // The alarm pulse that follows comes after every issue or return, whatever the
                    // result.
                    Console.WriteLine($"{command} {words[1]} x{quantity}: {done}");
                    ((IAlarm)_machine.HardwareInterface).PulseAlarm(500);
                    break;
                case "stock":
                    var bins = new Dictionary<string, int>();
                    for (var i = 1; i + 1 < words.Length; i += 2)
                    {
                        // One bad quantity ends the command before Stock is called, so nothing is
                        // stocked; a bin named twice keeps its last quantity.
                        if (!int.TryParse(words[i + 1], out var binQuantity))
                        {
                            Console.WriteLine($"The quantity for {words[i]} is not a number.");
                            return;
                        }
                        bins[words[i]] = binQuantity;
                    }
                    foreach (var bin in ((IStockable)_machine).Stock(bins))
                    {
                        Console.WriteLine($"{bin.Key}: {bin.Value} in stock");
                    }
                    break;
                case "adjust":
                    Console.WriteLine($"adjust {words[1]} to {quantity}: {((IAdjust)_machine).Adjust(words[1], quantity)}");
                    break;
                case "openbin" when words.Length > 1:
                    Console.WriteLine($"open {words[1]}: {((IOpenable)_machine.HardwareInterface).Open(words[1])}");
                    break;
                // Enum.TryParse is case-sensitive here and also accepts digits, so "go 0" means
                // LoginAccepted; a transition the current state lacks is only logged, and a name
                // that does not parse prints the commands.
                case "go" when words.Length > 1 && Enum.TryParse(words[1], out Transitions transition):
                    Global.TransitionState(Global.CurrentState, transition);
                    break;
                case "settings":
                    ShowSettings();
                    break;
                default:
                    Console.WriteLine(Commands);
                    break;
            }
        }

        /// <summary>
        /// Lists the crib's settings as the host's settings editor reads them.
        /// </summary>
        private static void ShowSettings()
        {
            var settings = ((ISettingsHelper)CabuDrawerMachine.Properties.Settings.Default).GetCribSettings(_crib, _machine.GetType());
            var choices = (IProvideSettingsChoices)settings;
            foreach (var property in settings.Properties.Cast<SettingsProperty>().OrderBy(p => p.Name))
            {
                // A null from GetChoices means the property is shown without a choice list.
                var offered = choices.GetChoices(property.Name);
                Console.WriteLine($"{property.Name} = {settings[property.Name]}"
                    + (choices.IsReadOnly(property.Name) ? " (read-only)" : "")
                    + (offered == null ? "" : $" choices: {string.Join(", ", offered.Select(c => c.Value))}"));
            }
        }

        #endregion
    }
}
