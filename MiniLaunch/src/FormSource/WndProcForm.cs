/*
 * Lets outside code observe each message that reaches default window processing, through one
 * registered callback that runs after the base handler.
 */
using System;
using System.Windows.Forms;

namespace MiniLaunch.Classes.FormSource
{
    public abstract class WndProcForm : Form
    {
        private Action<Message> _defWndProcAction;

        /// <summary>
        /// Replaces any earlier callback; passing null stops forwarding.
        /// </summary>
        public void SetDefWndProcAction(Action<Message> defWndProcAction)
        {
            _defWndProcAction = defWndProcAction;
        }

        protected override void DefWndProc(ref Message m)
        {
            base.DefWndProc(ref m);

            if (_defWndProcAction != null)
            {
                _defWndProcAction(m);
            }
        }
    }
}
