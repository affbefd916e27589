/*
 * Checks the drawer plug-in end to end with xUnit. Each case resets the host, starts a CabuDrawer
 * or ECab through MachineManager.GlobalManager.Start on a crib number no earlier case used, and
 * moves the simulated drawer on COM2 with SetDoor. It then asserts on screens, lock states, host
 * options and console text. Start records every lock change in _locks before starting the machine,
 * and Dispose disposes the machine so its door switch stops listening before the next case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AccuDrawerCAHardware;
using CabuDrawerMachine;
using ValviVik.ATR.BOL;
using ValviVik.ATR.Controls.Screens;
using ValviVik.ATR.Controls.UIController;
using ValviVik.ATR.Data;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.MachineManagement.Hardware;
using Xunit;
using CribSettings = CabuDrawerMachine.Properties.Settings;
using HostOptions = ValviVik.ATR.BOL.Properties.Settings;

// The host's state is global, so the cases run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CabuDrawerMachine.Tests
{
    /// <summary>
    /// Each case starts a machine on a fresh host and crib, as the host starts it, and moves the
    /// stand-in drawer by hand.
    /// </summary>
    public class CabuDrawerTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per case, and the field initializer takes the next number, so
        /// cribs run 100, 101 and on, and no case sees settings another case wrote.
        /// </summary>
        private static int _nextCrib = 100;
        private readonly StringWriter _output = new StringWriter();
        private readonly List<LockState> _locks = new List<LockState>();
        private readonly int _crib = _nextCrib++;
        private CabuDrawer _machine;

        public CabuDrawerTests()
        {
            MachineManager.GlobalManager = new MachineManager();
            ATRLiteManager.Global = new ATRLiteManager();
            HostOptions.Default = new HostOptions();
            Global.CurrentState = States.Authenticate;
            Global.CurrentScreen = null;
            Global.SetLogoutEnabled(true);
            Global.UserTableValuesOk = () => true;
            Global.CheckRedFlagLimits = () => true;
            // Door positions are static and outlive a case, so a drawer left open by one case is
            // closed before the next machine starts.
            Door(SwitchState.Closed);
            // Synchronized because the cases' tasks and the login thread write to the console
            // alongside the test thread.
            Console.SetOut(TextWriter.Synchronized(_output));
        }

        public void Dispose()
        {
            _machine?.Dispose();
        }

        #region Helpers

        /// <summary>
        /// Read anew on each use; cases write values before Start so the starting machine sees
        /// them, as DoorUnlockTime 1234 reaching the lock's UnlockTime shows.
        /// </summary>
        private CribSettings Settings => (CribSettings)CribSettings.Default.GetCribSettings(_crib, typeof(CabuDrawer));

        private T Start<T>() where T : CabuDrawer, new()
        {
            var machine = new T();
            _machine = machine;
            ((ILockable)machine.HardwareInterface).LockStateChanged += _locks.Add;
            MachineManager.GlobalManager.Start(machine, _crib);
            return machine;
        }

        private static void Door(SwitchState position)
        {
            SerialPortDoorSwitch.SetDoor("COM2", position);
        }

        /// <summary>
        /// The drawer's unlock waits while the drawer is open, so a wrong unlock would hang the case.
        /// </summary>
        private static void WithinTwoSeconds(Action action)
        {
            // Wait returns false once two seconds pass and leaves the task running; an exception
            // from the action comes back out of Wait.
            Assert.True(Task.Run(action).Wait(2000), "the drawer blocked");
        }

        #endregion

        #region The four mends

        [Fact]
        public void ECabIssuesTheTakeScreensItemsWhenItsLockOpens()
        {
            var machine = Start<ECab>();
            ((ILockable)machine.HardwareInterface).Unlock();
            Assert.Contains("Issuing the take screen's items", _output.ToString());
        }

        [Fact]
        public void OpeningTheDrawerLocksItAndClosingItUnlocksItForTheEmployee()
        {
            Start<CabuDrawer>();
            ATRLiteManager.Global.CurrentEmployee = "ann";
            Global.TransitionState(States.Authenticate, Transitions.LoginAccepted);
            // After login, opening the drawer must not block and must close the lock, and closing
            // it must open the lock again with no ERROR line from OnMachineError.
            WithinTwoSeconds(() => Door(SwitchState.Open));
            Assert.Equal(LockState.Closed, _locks.Last());
            Door(SwitchState.Closed);
            Assert.Equal(LockState.Open, _locks.Last());
            Assert.DoesNotContain("ERROR", _output.ToString());
        }

        [Fact]
        public void LogoutIsOfferedOnlyWhileTheDrawerIsClosed()
        {
            Start<CabuDrawer>();
            Door(SwitchState.Open);
            Assert.False(Global.LogoutEnabled);
            Door(SwitchState.Closed);
            Assert.True(Global.LogoutEnabled);
        }

        [Fact]
        public void ECabOpenedByAnEmployeeReachesTheItemList()
        {
            Start<ECab>();
            ATRLiteManager.Global.CurrentEmployee = "ann";
            // No transition is called: an employee being set and the drawer opening are what bring
            // an ECab to the take screen.
            Door(SwitchState.Open);
            Assert.Equal(typeof(TakeScreen), Global.CurrentScreen);
        }

        #endregion

        #region Jobs

        [Fact]
        public void StartHandsTheCribSettingsToTheHardwareAndTurnsOnTheSharedOptions()
        {
            Settings.DoorUnlockTime = 1234;
            var machine = Start<CabuDrawer>();
            Assert.Equal(1234, ((ILockable)machine.HardwareInterface).UnlockTime);
            var options = HostOptions.Default;
            Assert.True(options.AllowOfflineReturn && options.ShowOpenButtonOnReturn && options.AllowReturnToLost
                && options.ShowNonRFIDItemsOut && options.ShowLostItems);
        }

        [Theory]
        [InlineData(States.Authenticate, Transitions.LoginAccepted, "Screen: CostCentersGridScreen")]
        [InlineData(States.Authenticate, Transitions.ToShoppingList, "Screen: CostCentersGridScreen")]
        [InlineData(States.TakeScreen, Transitions.ToShoppingList, "Screen: CostCentersGridScreen")]
        [InlineData(States.TakeScreen, Transitions.EXIT_SHOW_FIND_ITEMS, "Showing find items")]
        [InlineData(States.TakeScreen, Transitions.EXIT_SHOW_NOTES, "Showing notes")]
        [InlineData(States.Authenticate, Transitions.ToShowNRIOut, "Screen: NonRFIDItemsOut")]
        public void TheScreenFlowRunsTheDrawersHandlers(States state, Transitions transition, string expected)
        {
            Start<CabuDrawer>();
            ATRLiteManager.Global.CurrentEmployee = "ann";
            // The host's own handlers would show the take screen; the drawer's send this user to cost centres.
            Global.UserTableValuesOk = () => false;
            // The base transition table has no entry for the last three rows, so they pass only if
            // the drawer's CustomScreenFlowDelegate adds them; the expected texts are what
            // SwitchScreens and the Show methods log.
            Global.TransitionState(state, transition);
            Assert.Contains(expected, _output.ToString());
        }

        [Theory]
        [InlineData("ann", true, true, false, true, true, typeof(TransactionScreen))]
        [InlineData("ann", false, false, true, true, true, typeof(CostCentersGridScreen))]
        [InlineData("ann", true, false, false, true, true, typeof(TakeScreen))]
        [InlineData("ann", true, false, false, false, true, typeof(CostCentersGridScreen))]
        [InlineData("ann", true, false, false, true, false, typeof(CostCentersGridScreen))]
        [InlineData(null, true, false, false, true, true, null)]
        public void LoginChoosesTheFirstScreen(string employee, bool force, bool transHistoryFirst, bool costCentersFirst,
            bool tableValuesOk, bool triggerAccess, Type expected)
        {
            // Columns: employee, ForceMachineOptions, TransHistoryFirst, CostCentersFirst, table
            // check, trigger access, expected screen. TransHistoryFirst gives the transaction
            // screen, CostCentersFirst or a failed check gives cost centres, and with no employee
            // no screen is shown, so CurrentScreen stays null.
            Settings.ForceMachineOptions = force;
            Start<CabuDrawer>();
            ATRLiteManager.Global.CurrentEmployee = employee;
            HostOptions.Default.TransHistoryFirst = transHistoryFirst;
            HostOptions.Default.CostCentersFirst = costCentersFirst;
            Global.UserTableValuesOk = () => tableValuesOk;
            ATRLiteManager.Global.CheckTriggerAccess = showMessage => triggerAccess;
            Global.TransitionState(States.Authenticate, Transitions.LoginAccepted);
            Assert.Equal(expected, Global.CurrentScreen);
            var options = HostOptions.Default;
            // The three login options are on exactly when ForceMachineOptions is.
            Assert.Equal(new[] { force, force, force }, new[] { options.OpenOnAuthentication, options.AllowMultiReturns, options.LogEmployeeEvent });
        }

        [Theory]
        [InlineData(true, true, true, false, false, typeof(TakeScreen), true)]
        [InlineData(true, true, true, false, true, typeof(TakeScreen), false)]
        [InlineData(true, true, false, false, false, null, false)]
        [InlineData(true, true, true, true, false, typeof(TakeScreen), false)]
        [InlineData(false, true, true, false, false, typeof(CostCentersGridScreen), false)]
        [InlineData(true, false, true, false, false, typeof(CostCentersGridScreen), false)]
        public void TheShoppingListOpensTheLockOnlyWhenEverythingAllows(bool tableValuesOk, bool triggerAccess, bool redFlagLimitsOk,
            bool cribInaccessible, bool drawerOpen, Type expectedScreen, bool expectUnlocked)
        {
            // Columns: table check, trigger access, red flag limits, crib inaccessible, drawer
            // open, screen, unlocked. Only the row with every check passing and the drawer closed
            // unlocks; an open drawer or inaccessible crib still reaches the take screen, failed
            // limits leave no screen, and a failed table or trigger check goes to cost centres.
            Start<ECab>();
            HostOptions.Default.OpenOnAuthentication = true;
            HostOptions.Default.EnforceDoorRestrictions = true;
            ATRLiteManager.Global.IsCribAccessible = () => !cribInaccessible;
            ATRLiteManager.Global.CheckTriggerAccess = showMessage => triggerAccess;
            Global.UserTableValuesOk = () => tableValuesOk;
            Global.CheckRedFlagLimits = () => redFlagLimitsOk;
            // Unlike login, the shopping list must not wait on an open drawer.
            Door(drawerOpen ? SwitchState.Open : SwitchState.Closed);
            WithinTwoSeconds(() => Global.TransitionState(States.Authenticate, Transitions.ToShoppingList));
            Assert.Equal(expectedScreen, Global.CurrentScreen);
            Assert.Equal(expectUnlocked, _locks.Contains(LockState.Open));
        }

        [Fact]
        public void LoginWaitsWhileTheDrawerIsOpen()
        {
            Start<CabuDrawer>();
            Door(SwitchState.Open);
            ATRLiteManager.Global.CurrentEmployee = "ann";
            var login = Task.Run(() => Global.TransitionState(States.Authenticate, Transitions.LoginAccepted));
            // The pause gives the login thread time to reach its wait and print the drawer
            // message.
            Thread.Sleep(300);
            Assert.False(login.IsCompleted);
            Assert.Contains("The drawer is not completely closed", _output.ToString());
            Task.Run(() => Door(SwitchState.Closed));
            Assert.True(login.Wait(5000), "login did not go on once the drawer closed");
            Assert.Equal(typeof(TakeScreen), Global.CurrentScreen);
        }

        [Theory]
        [InlineData("issue", false)]
        [InlineData("issue", true)]
        [InlineData("return", false)]
        [InlineData("return", true)]
        [InlineData("stock", false)]
        [InlineData("stock", true)]
        [InlineData("open", false)]
        [InlineData("openall", false)]
        public void AnOperationOpensTheLockOnlyWhenTheDrawerIsClosed(string operation, bool drawerOpen)
        {
            var machine = Start<ECab>();
            var hardware = (IOpenable)machine.HardwareInterface;
            Door(drawerOpen ? SwitchState.Open : SwitchState.Closed);
            var done = false;
            // Any name the switch does not list, here openall, calls OpenAll.
            WithinTwoSeconds(() => done = operation switch
            {
                "issue" => machine.Issue("A1", 2, 5),
                "return" => machine.Return("A1", 1),
                "stock" => machine.Stock(new Dictionary<string, int> { ["A1"] = 5 }).Count == 1,
                "open" => hardware.Open("A1"),
                _ => hardware.OpenAll(),
            });
            Assert.True(done);
            // Every operation returns true without blocking, but it opens the lock only when the
            // drawer was closed.
            Assert.Equal(!drawerOpen, _locks.Contains(LockState.Open));
        }

        [Fact]
        public void StockAddsToTheHostsQuantitiesIssueTakesNoStationsAndAdjustLeavesTheLock()
        {
            var machine = Start<CabuDrawer>();
            // Worked numbers: 2 stocked through the host plus 5 through the machine gives 7, the
            // host's running total.
            MachineManager.GlobalManager.StandardStock(new Dictionary<string, int> { ["A1"] = 2 }, _crib);
            Assert.Equal(7, machine.Stock(new Dictionary<string, int> { ["A1"] = 5 })["A1"]);
            // Issue must replace TakeAfterIssue with one returning no stations, and Adjust must
            // raise no lock change.
            ATRLiteManager.Global.TakeAfterIssue = () => new List<STATION> { new STATION() };
            machine.Issue("A1", 1, 7);
            Assert.Empty(ATRLiteManager.Global.TakeAfterIssue());
            _locks.Clear();
            Assert.True(machine.Adjust("A1", 4));
            Assert.Empty(_locks);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheAlarmPulsesOnlyWhenIssueReturnAlarmIsOn(bool alarmOn)
        {
            Settings.IssueReturnAlarm = alarmOn;
            var machine = Start<CabuDrawer>();
            ((IAlarm)machine.HardwareInterface).PulseAlarm(500);
            // The expected line carries COM1 as a fresh crib's alarm port; with the alarm off no
            // line starts with Alarm, so pulse is null.
            var pulse = _output.ToString().Split(Environment.NewLine).FirstOrDefault(l => l.StartsWith("Alarm"));
            Assert.Equal(alarmOn ? "Alarm on COM1: pulse of 500 ms" : null, pulse);
        }

        [Fact]
        public void EachCribHasItsOwnSettingsForTheHostsEditor()
        {
            Start<CabuDrawer>();
            Settings.DoorUnlockTime = 1;
            // Crib _crib + 1000 has never been started, so it shows the defaults, untouched by the
            // 1 written to this case's crib.
            var next = (CribSettings)CribSettings.Default.GetCribSettings(_crib + 1000, typeof(CabuDrawer));
            Assert.Equal(4000, next.DoorUnlockTime);
            Assert.Equal("COM2", next.SwitchComPort);
            // Port settings are read-only under any casing and offer the current serial port
            // names; DoorUnlockTime is editable and offers no choices.
            Assert.True(next.IsReadOnly("LockComPort") && next.IsReadOnly("switchcomport"));
            Assert.False(next.IsReadOnly("DoorUnlockTime"));
            Assert.Equal(SerialPort.GetPortNames(), next.GetChoices("SwitchComPort").Select(c => c.Value));
            Assert.Null(next.GetChoices("DoorUnlockTime"));
        }

        [Fact]
        public void ADisposedMachineNoLongerHearsTheDrawer()
        {
            Start<CabuDrawer>().Dispose();
            Door(SwitchState.Open);
            // The disposed machine hears nothing, so LogoutEnabled keeps the true the constructor
            // set; the drawer stays open until the next constructor closes it.
            Assert.True(Global.LogoutEnabled);
        }

        #endregion
    }
}
