#!/usr/bin/env bash
# Installs what a new Debian machine lacks, builds every project, and runs every test.
# Run as root (or with sudo): it installs packages and writes /OSC/BIN.
set -e
cd "$(dirname "$0")"

export DEBIAN_FRONTEND=noninteractive
apt-get update
apt-get install -y mono-complete xvfb xauth gss-ntlmssp libsqlite3-0 libzip-dev gcc make

dotnet build Parts.slnx
# 005: the zip library's replacement beside XML2MSS.exe, the export schema where Process reads it.
make -C stubs/ZipLib install
mkdir -p /OSC/BIN
cp XML2MSS/QUAROLIX2ExR2.xsd /OSC/BIN/
# The SQL Server stand-in serves OSCdb (schema and sample rows) on (local)\ACA for 004 and 005.
mono stubs/SqlServerStandIn/bin/Debug/net48/SqlServerStandIn.exe db/OSCdb.sql db/OSCdb.sample.sql &
STANDIN=$!
trap 'kill $STANDIN' EXIT
sleep 3

NTLM_USER_FILE=$PWD/stubs/SqlServerStandIn/ntlm_users MONO_IOMAP=all dotnet test Parts.slnx
