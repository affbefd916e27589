/*
 * Drives a single-drawer cabinet through a hardware interface created in the constructor, turning
 * issue, return and stock requests into unlocking the drawer when it is closed. The constructor
 * installs a screen-flow hook that rewrites the shared transition table so login, shopping list
 * and non-RFID-items-out exits reach this class's handlers. It also subscribes to the global door
 * switch to toggle logout. On login it waits for the drawer to report closed, sets global options,
 * then picks transaction history, the take screen or cost centers. Crib lives on the hardware
 * interface, and Dispose unsubscribes and disposes that interface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonResources;
using ValviVik.ATR.BOL;
using ValviVik.ATR.Controls.Screens;
using ValviVik.ATR.Data;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.Hardware.MachineSpecificBL;
using ValviVik.ATR.MachineManagement;
using ValviVik.ATR.MachineManagement.Hardware;
using ValviVik.ATR.MachineManagement.MachineSpecificBL;
using ValviVik.ATR.MachineManagement.UIStates;
using ValviVik.ATR.Controls.UIController;

namespace CabuDrawerMachine
{
    [FriendlyName("eDrawer Gen2")]
    public class CabuDrawer : IMachine, IDisposable, IAdjust, ICount, IIssue, IReturn, IStockable
    {
        /// <summary>
        /// Passing true makes the hardware interface lock the drawer when it opens and unlock it
        /// when it closes while an employee is logged in.
        /// </summary>
        public CabuDrawer() : this(true) { }

        public CabuDrawer(bool unlockOnClose)
        {
            _machineInterface = new CabuDrawerMachineInterface(unlockOnClose);
            // Assigning the delegate replaces any hook set there before, so only this instance's
            // CustomScreenLogic runs.
            Global.CustomScreenFlowDelegate = new CustomScreenFlow(CustomScreenLogic);
            // Dispose removes this handler again.
            MachineManager.GlobalManager.DoorSwitch += new Action<SwitchState>(GlobalManager_DoorSwitch);
        }

        void GlobalManager_DoorSwitch(SwitchState obj)
        {
            // Like login, logout is only offered while the drawer is closed and is disabled while
            // it is open.
            Global.SetLogoutEnabled(obj == SwitchState.Closed);
        }        

        /// <summary>
        /// Makes CustomScreenLogic rewrite the transition table only on its first call for this
        /// instance.
        /// </summary>
        private bool _alreadyFired = false;

        private CabuDrawerMachineInterface _machineInterface;
        
        private void CustomScreenLogic(ref Dictionary<States, Dictionary<Transitions, Action>> transitionTable)
        {
            if (_alreadyFired)
            {
                return;
            }

            _alreadyFired = true;
            MachineManager.OnLogEvent(this, "Adding custom screen logic for CabuDrawer");
            // Only states that already have a LoginAccepted exit are changed, and their handler is
            // replaced; states without one are left alone.
            var loginAcceptedStates = new List<States>(from o in transitionTable
                                                       where o.Value.ContainsKey(Transitions.LoginAccepted)
                                                       select o.Key);
            foreach (var state in loginAcceptedStates)
            {
                transitionTable[state][Transitions.LoginAccepted] = CabuDrawerLoginAccepted;
            }

            var shoppingListStates = new List<States>(from o in transitionTable
                                                      where o.Value.ContainsKey(Transitions.ToShoppingList)
                                                      select o.Key);
            foreach (var state in shoppingListStates)
            {
                transitionTable[state][Transitions.ToShoppingList] = ShowShoppingList;
            }

            // On the take screen the find items and notes exits are added only if missing so an
            // existing handler is kept.
            if (!transitionTable[States.TakeScreen].ContainsKey(Transitions.EXIT_SHOW_FIND_ITEMS))
            {
                transitionTable[States.TakeScreen].Add(Transitions.EXIT_SHOW_FIND_ITEMS, Global.ShowFindItems);
            }
            if (!transitionTable[States.TakeScreen].ContainsKey(Transitions.EXIT_SHOW_NOTES))
            {
                transitionTable[States.TakeScreen].Add(Transitions.EXIT_SHOW_NOTES, Global.ShowNotes);
            }
            if (!transitionTable[States.Authenticate].ContainsKey(Transitions.ToShowNRIOut))
            {
                transitionTable[States.Authenticate].Add(Transitions.ToShowNRIOut, ShowNonRFIDItemsOut);
            }

            // TakeScreen and Authenticate must already be keys of the table or the indexers above
            // throw KeyNotFoundException. Unlike the take screen exits, this loop replaces
            // ToShowNRIOut on every state that has it, including the Authenticate entry just
            // added.
            var issueScreens = new List<States>(from o in transitionTable
                                                where o.Value.ContainsKey(Transitions.ToShowNRIOut)
                                                select o.Key);
            foreach (var state in issueScreens)
            {
                transitionTable[state][Transitions.ToShowNRIOut] = ShowNonRFIDItemsOut;
            }
        }

        private void ShowNonRFIDItemsOut()
        {
            Global.SwitchScreens(typeof(NonRFIDItemsOut));
        }

        /// <summary>
        /// Spins with no delay, raising the machine error on every pass, until the switch reports
        /// the drawer closed.
        /// </summary>
        private void CabuDrawerLoginAccepted()
        {
            while (_machineInterface.IsDoorOpen())
            {
                MachineManager.GlobalManager.OnMachineError(ATRMessage.The_drawer_is_not_completely_closed_Please_push_it_in_completely, new Exception("Drawer Open"));
                MachineManager.OnDebugLogEvent(this, "Door still open...waiting");
            }
            // Each login and each issue resets this delegate to return a new empty station list.
            ATRLiteManager.Global.TakeAfterIssue = () => { return new List<STATION>(); };
            // The null check covers GetCribSettings returning null; ForceMachineOptions forces
            // three BOL options, while the two after it are set on every login.
            var settings = (CabuDrawerMachine.Properties.Settings)CabuDrawerMachine.Properties.Settings.Default.GetCribSettings(Crib, typeof(CabuDrawer));
            if (settings != null && settings.ForceMachineOptions)
            {
                ValviVik.ATR.BOL.Properties.Settings.Default.OpenOnAuthentication = true;
                ValviVik.ATR.BOL.Properties.Settings.Default.AllowMultiReturns = true;
                ValviVik.ATR.BOL.Properties.Settings.Default.LogEmployeeEvent = true;
            }
            ValviVik.ATR.BOL.Properties.Settings.Default.TakeScreenShoppingList = true;
            ValviVik.ATR.BOL.Properties.Settings.Default.ShowNonRFIDItemsOut = true;
            // A screen is chosen only when an employee is current. TransHistoryFirst wins;
            // otherwise, with CostCentersFirst off and both checks passing, ShowShoppingList runs
            // and repeats its own checks (trigger access with false); any other case shows cost
            // centers.
            if(!String.IsNullOrEmpty(ATRLiteManager.Global.CurrentEmployee))
            {
                // Nothing in this method sets SuspendSync back to false.
                ATRLiteManager.Global.SuspendSync = true;

                if (ValviVik.ATR.BOL.Properties.Settings.Default.TransHistoryFirst)
                {
                    MachineManager.OnLogEvent(this, "Login accepted: showing trans *history* based on TransHistoryFirst option");
                    Global.SwitchScreens(typeof(TransactionScreen));
                }
                else if (!ValviVik.ATR.BOL.Properties.Settings.Default.CostCentersFirst
                    && Global.UserTableValuesOk() && ATRLiteManager.Global.CheckTriggerAccess(true))
                {
                    MachineManager.OnLogEvent(this, "Login accepted: showing current tag transactions");
                    ShowShoppingList();
                }
                else
                {
                    MachineManager.OnLogEvent(this, "Login accepted: showing cost centers");
                    Global.SwitchScreens(typeof(CostCentersGridScreen), true);
                }
            }
        }

        //shows either the shopping list or cost centers
        private void ShowShoppingList()
        {
            // Also serves every ToShoppingList exit. Failing user values or trigger access shows
            // cost centers; passing them but failing the red flag limits fires CHECK_LIMITS_FAILED
            // from the current state instead of switching screens.
            if (!Global.UserTableValuesOk() || !ATRLiteManager.Global.CheckTriggerAccess(false))
            {
                Global.SwitchScreens(typeof(CostCentersGridScreen), true);
            }
            else
            {
                if (Global.CheckRedFlagLimits())
                {
                    if (ValviVik.ATR.BOL.Properties.Settings.Default.OpenOnAuthentication)
                    {
                        // With EnforceDoorRestrictions on, the crib must also be accessible. The
                        // drawer is unlocked only if closed, because Unlock would otherwise spin
                        // until it closed; the take screen is shown either way.
                        var okToOpen = true;
                        if (ValviVik.ATR.BOL.Properties.Settings.Default.EnforceDoorRestrictions)
                        {
                            okToOpen = ATRLiteManager.Global.IsCribAccessible();
                        }
                        if (okToOpen)
                        {
                            MachineManager.OnLogEvent(this, "Unlocking automagically!");
                            if (_machineInterface != null && !_machineInterface.IsDoorOpen())
                            {
                                _machineInterface.Unlock();
                            }
                        }
                    }
                    Global.SwitchScreens(typeof(TakeScreen));
                }
                else
                {
                    Global.TransitionState(Global.CurrentState, Transitions.CHECK_LIMITS_FAILED);
                }
            }
                
        }
 
        #region IMachine Members

        /// <summary>
        /// The hardware reads its per-crib settings by Crib, so Crib must be set before this runs;
        /// afterwards five BOL options are forced on.
        /// </summary>
        public virtual void  Initialize()
        {
            _machineInterface.Initialize();
            ValviVik.ATR.BOL.Properties.Settings.Default.AllowOfflineReturn = true;
            ValviVik.ATR.BOL.Properties.Settings.Default.ShowOpenButtonOnReturn = true;
            ValviVik.ATR.BOL.Properties.Settings.Default.AllowReturnToLost = true;
            ValviVik.ATR.BOL.Properties.Settings.Default.ShowNonRFIDItemsOut = true;
            ValviVik.ATR.BOL.Properties.Settings.Default.ShowLostItems = true;
        }

        #endregion

        #region IManageable Members

        /// <summary>
        /// The setter casts, so any other interface type throws InvalidCastException.
        /// </summary>
        public IMachineHardwareInterface HardwareInterface
        {
            get
            {
                return _machineInterface;
            }
            set
            {
                _machineInterface = (CabuDrawerMachineInterface)value;
            }
        }
        /// <summary>
        /// Stored on the hardware interface, so assigning HardwareInterface changes the value read
        /// here.
        /// </summary>
        public int Crib
        {
            get
            {
                return _machineInterface.Crib;
            }
            set
            {
                _machineInterface.Crib = value;
            }
        }

        public ValviVik.ATR.Hardware.IssueMode MachineIssueMode
        {
            get { return ValviVik.ATR.Hardware.IssueMode.UserChosen; }
        }

        /// <summary>
        /// ECab overrides this value.
        /// </summary>
        public virtual int CribType
        {
            get { return 23; }
        }

        #endregion

        #region IDisposable Members
        public void Dispose()
        {
            // The constructor's door switch subscription on the global manager ends with the machine.
            MachineManager.GlobalManager.DoorSwitch -= GlobalManager_DoorSwitch;
            _machineInterface.Dispose();
        }
        #endregion

        #region IStockable Members


        /// <summary>
        /// Unlocks a closed drawer, then leaves the quantity bookkeeping to StandardStock for this
        /// crib and returns its result.
        /// </summary>
        public Dictionary<string, int> Stock(Dictionary<string, int> binQuanties)
        {
            if (!_machineInterface.IsDoorOpen())
            {
                _machineInterface.Unlock();
            }
            return MachineManager.GlobalManager.StandardStock(binQuanties, Crib);
        }

        #endregion

        #region IAdjust Members

        /// <summary>
        /// Accepts any quantity and reports success without touching the hardware.
        /// </summary>
        public bool Adjust(string cribBin, int newQuantity)
        {
            return true;
        }

        #endregion

        #region IReturn Members

        /// <summary>
        /// The bin and quantity are not used; a closed drawer is unlocked and true is returned.
        /// </summary>
        public bool Return(string bin, int returnQuantity)
        {
            if(!_machineInterface.IsDoorOpen())
            {
                _machineInterface.Unlock();
            }

            return true;
        }

        #endregion

        #region IIssue Members

        /// <summary>
        /// Resets TakeAfterIssue as login does, unlocks a closed drawer and reports success; the
        /// quantities are not used.
        /// </summary>
        public bool Issue(string cribBin, int quantity, int currentBinQty)
        {
            ATRLiteManager.Global.TakeAfterIssue = () => { return new List<STATION>(); };
            if (!_machineInterface.IsDoorOpen())
            {
                _machineInterface.Unlock();
            }
            return true;
        }

        public bool UserChoosesIssueQuantity(string cribBin)
        {
            return false;
        }

        #endregion
    }
}
