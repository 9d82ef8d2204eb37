/*
 * Contract for the service's SQLite store: configuration, users, slaves, the history of slave
 * connections and the product key.
 */
using Fenrilio.Virtual.TORMENEX.controllers.data.model;
using Fenrilio.Virtual.TORMENEX.enums;
using System;
using System.Collections.Generic;

namespace Fenrilio.Virtual.TORMENEX.interfaces
{
    public interface IDataSql
    {
        ServiceConfig GetServiceConfig();
        bool AddServiceConfig(ServiceConfig config);
        bool DeleteServiceConfig();

        UserInfo GetUser(string userName);
        List<UserInfo> GetUsers();
        bool AddUser(string userName, string password, UserRole role);
        bool UpdateUser(string userName, string password, UserRole role);
        bool DeleteUser(string userName);

        SlaveInfo GetSlave(int number);
        List<SlaveInfo> GetSlaves();
        bool AddSlave(int number, string description, bool active);
        bool UpdateSlave(int number, string description, bool active);
        bool DeleteSlave(int number);

        List<SlaveConnection> GetSlaveConnections(Guid id);
        List<SlaveConnection> GetSlaveConnections();
        bool AddSlaveConnection(Guid id, int slaveId, string ipAddress, string connectionDate, string comment);
        bool UpdateSlaveConnection(int slaveId, string ipAddress, string lastConnectionDate, string comment);
        bool DeleteSlaveConnection(Guid id);

        bool SetProductKey(string code, string key);
        string GetProductKey();
        bool DeleteProductKey();
    }
}
