#!/usr/bin/env bash
# Run as root on Debian: installs and starts MariaDB and 7-Zip where they are missing, makes the
# database and user that the tests connect with, then builds and runs the tests.
set -e
cd "$(dirname "$0")"
if ! dpkg -s mariadb-server p7zip-full >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server p7zip-full
fi
mariadb-admin ping >/dev/null 2>&1 || service mariadb start
mariadb -e "CREATE DATABASE IF NOT EXISTS mysqlexport_test;
    CREATE USER IF NOT EXISTS 'mysqlexport'@'localhost' IDENTIFIED BY 'secret';
    GRANT ALL ON mysqlexport_test.* TO 'mysqlexport'@'localhost';"
dotnet test tests
