using ValviVik.ATR.BOL;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.MachineManagement;
using ValviVik.ATR.MachineManagement.Hardware;
using ValviVik.ATR.Controls.UIController;

namespace CabuDrawerMachine
{
    /// <summary>
    /// Cabinet variant that keeps the lock state when the door opens or closes and jumps to the
    /// item list when a logged-in user opens the door.
    /// </summary>
    [FriendlyName("eCab")]
    public class ECab : CabuDrawer
    {
        public ECab() : base(false) { }
        public override int CribType
        {
            get { return 28; }
        }

        public override void Initialize()
        {
            // The base Initialize must run first because it loads the hardware settings before
            // this subscribes to the door switch and the lock.
            base.Initialize();

            if (HardwareInterface is IDoorSwitch)
            {
                ((IDoorSwitch)HardwareInterface).DoorSwitch += new System.Action<SwitchState>(Hardware_DoorSwitch);
            }
            if (HardwareInterface is ILockable)
            {
                ((ILockable)HardwareInterface).LockStateChanged += new System.Action<LockState>(Hardware_LockStateChanged);
            }
        }

        /// <summary>
        /// Opening the door with an employee logged in moves from the take screen to the shopping
        /// list.
        /// </summary>
        void Hardware_DoorSwitch(SwitchState obj)
        {
            if (obj == SwitchState.Open && !string.IsNullOrEmpty(ATRLiteManager.Global.CurrentEmployee))
            {
                Global.TransitionState(States.TakeScreen, Transitions.ToShoppingList);
            }
        }

        /// <summary>
        /// The take screen's items are issued as soon as the lock opens.
        /// </summary>
        void Hardware_LockStateChanged(LockState obj)
        {
            if (obj == LockState.Open)
            {
                Global.TakeScreenIssue();
            }
        }

    }
}
