// Stand-in for the optional plume plug-in Waterfall, which the cluster plume finds through
// reflection: a module that keeps the last value of each controller so that it can be read back.
using System.Collections.Generic;

namespace Waterfall
{
    public class ModuleWaterfallFX : PartModule
    {
        public string moduleID;
        public Dictionary<string, float> controllerValues = new Dictionary<string, float>();

        public void SetControllerValue(string controller, float value)
        {
            controllerValues[controller] = value;
        }
    }
}
