/*
 * What a button list needs from the extension that owns it: the configuration, the host's store of
 * saved values, and the host's UI values and actions.
 */
using System;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.CustomClass;

namespace SOLNOTEC.SDK.Extension
{
    public interface ICPLLCOwner
    {
        CPLLCSDKConfiguration configuration { get; }
        DataDrivenConfigurationController ConfigurationController { get; }
        void SetUiValue(string key, object value);
        void DefineAction(string name, Action action);
    }
}
