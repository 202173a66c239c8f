#!/usr/bin/env bash
# Installs what CRDebug needs on Debian (run as root): Mono and Xvfb to run it, and MariaDB with
# its ODBC driver for Data > ODBC...; starts MariaDB and defines the DSN Datastor (user admin,
# empty password) that the form's first sample connection string names. Safe to run again.
set -e
apt-get update
DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete xvfb xauth mariadb-server odbc-mariadb unixodbc
mysqladmin ping >/dev/null 2>&1 || service mariadb start
mysql <<SQL
CREATE DATABASE IF NOT EXISTS crdebug;
CREATE USER IF NOT EXISTS 'admin'@'localhost' IDENTIFIED BY '';
GRANT ALL ON crdebug.* TO 'admin'@'localhost';
SQL
odbcinst -i -s -l -r <<INI
[Datastor]
Driver=MariaDB Unicode
Server=localhost
Database=crdebug
INI
echo quit | isql Datastor admin -b >/dev/null
