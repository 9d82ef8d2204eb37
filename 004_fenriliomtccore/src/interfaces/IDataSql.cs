/*
 * SQL-backed registers, users and devices of the MTC, with the day and week statistics.
 */
using fenrilio.mtc.core.configuration;
using fenrilio.mtc.core.controllers.data.model;
using System;
using System.Collections.Generic;

namespace fenrilio.mtc.core.interfaces
{
    public interface IDataSql
    {
        bool AddRegister(Person person);

        List<Person> GetRegisterList();

        List<Person> GetRegisterList(DateTime dateFrom, DateTime dateTo);

        List<ConditionInfo> GetTempConditionList();

        List<ConditionInfo> GetTempConditionList(DateTime dateFrom, DateTime dateTo);

        List<Person> GetTodayRegisterList();

        Person GetLastRegister();

        Person GetLastIncoming(long rfId);

        RegTotal GetAnyDayStatistic(DateTime anyDay);

        List<RegTotal> GetAnyWeekStatistic(int weekOfyear);

        List<PersonInfo> GetUserList();

        bool AddUser(long rfId, string name);

        bool UpdateUser(long rfId, string name);

        bool DeleteUser(long rfid);

        int? GetEmpId(Person person);

        List<Device> GetDeviceList();

        bool AddDevice(int serialNum, string desc, Threshold threshold);

        bool UpdateDevice(int serialNum, string desc);

        bool UpdateDevice(int serialNum, string tempMin, string tempMax);

        bool DeleteDevice(int serialNum);
    }
}
