/*
 * A panel that passes each command key it processes to the optional KeyPressEvent callback as the
 * Keys value's name, then lets the base Panel handle the key as usual.
 */
using System.Windows.Forms;


namespace PelnoVo
{
    public class PanelWithKeyPress : Panel
    {
        public delegate void KeyPressHandler(string keyValue);
        public KeyPressHandler KeyPressEvent;

        void ProcessKeyPressEvent(KeyPressHandler handler, string keyVal)
        {
            if (handler != null)
                handler(keyVal);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            ProcessKeyPressEvent(KeyPressEvent, keyData.ToString());
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
