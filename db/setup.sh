#!/usr/bin/env bash
# Makes this machine ready for the program: installs and starts MariaDB on localhost:3306,
# lets root log in over TCP with an empty password and loads db/db_admission.sql.
# Safe to run more than once.
set -e
cd "$(dirname "$0")"
if [ ! -x /usr/sbin/mariadbd ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi
service mariadb start
if ! mariadb -h 127.0.0.1 -u root -e "select 1" >/dev/null 2>&1; then
  mariadb -u root -e "ALTER USER root@localhost IDENTIFIED VIA mysql_native_password USING PASSWORD('')"
fi
mariadb -h 127.0.0.1 -u root < db_admission.sql
