-- Schema of Data\virtualrgi.db under the configuration folder, made by DataBase when the file is missing.
create table if not exists ServiceConfiguration (MstTcpPort integer not null, MstComPortName text not null, MstConnType text not null, MstInactTO integer not null, SlvTcpPort integer not null, SlvRespTO integer not null, SlvInactTO integer not null, SlvMaxConn integer not null);
create table if not exists User (name text primary key, password text not null, role integer not null);
create table if not exists Slave (number integer primary key, description text not null, active integer not null);
create table if not exists HistoricConnection (slaveId integer not null, connectionId text not null, ipAddress text not null, connectionDate text not null, lastConnectionDate text not null, comment text not null);
create table if not exists License (ActCode text not null, ProdKey text not null);
-- The first administrator, so that the web API can be logged into: user admin, password admin (stored, as every
-- password, as "iterations:salt:hash", PBKDF2 with SHA-256).
insert or ignore into User (name, password, role) values ('admin', '100000:BaT/ZKeZCgGUxnc6WmgNTA==:8rx+9AfqPsSko5DvJWBXAyNlljYSHMTCxv+oCrn7CEY=', 1);
