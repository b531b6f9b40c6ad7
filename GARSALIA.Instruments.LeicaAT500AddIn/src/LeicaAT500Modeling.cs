/*
 * Gives the host the fixed model file name for this add-in, and keeps a reference to the owning
 * add-in that SetParent sets.
 */
using GARSALIA.Instruments.AddInView;

namespace GARSALIA.Instruments.LeicaAT500AddIn
{
    internal class LeicaAT500Modeling : InstrumentModelingAddInViewWrapper
    {
        private LeicaAT500AddIn parent;
        public LeicaAT500Modeling()
        {
        }
        public void SetParent(LeicaAT500AddIn _parent) { parent = _parent; }
        public override string GetModelFileName()
        {
            return "LeicaAT500AddIn.lst";
        }
    }
}
