#!/usr/bin/env bash
# Installs what is missing (Mono, MariaDB), starts MariaDB and creates the test database mqstest
# with its two users: mqs_app (AppConnectionString) and mqs_secure (AppSecureConnectionString).
set -e
dpkg -s mono-complete mariadb-server >/dev/null 2>&1 ||
    { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete mariadb-server; }
service mariadb start
mysql <<'SQL'
CREATE DATABASE IF NOT EXISTS mqstest;
CREATE USER IF NOT EXISTS 'mqs_app'@'localhost' IDENTIFIED BY 'mqs_app';
CREATE USER IF NOT EXISTS 'mqs_secure'@'localhost' IDENTIFIED BY 'mqs_secure';
GRANT ALL ON mqstest.* TO 'mqs_app'@'localhost', 'mqs_secure'@'localhost';
SQL
