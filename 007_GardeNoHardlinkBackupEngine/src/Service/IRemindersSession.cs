/*
 * Daemon session that sets a reminder message for an hbdPath at a given date.
 */
using System;
using GardeNo.HardlinkBackup.Engine.TO;

namespace GardeNo.HardlinkBackup.Engine.Service
{
    public interface IRemindersSession : IDeamonSession
    {
        bool SetReminder(string hbdPath, DateTime remindDate, MessageTO reminderMessage);
    }
}
