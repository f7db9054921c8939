/*
 * Delegate type taking a target delegate and its argument array, for invoking that target.
 */
using System;

namespace GardeNo.HardlinkBackup.Engine.Service.Client;

public delegate void DispatchDelegate(Delegate delg, params object[] parameters);
