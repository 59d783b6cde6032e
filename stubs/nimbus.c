/*
 * Stand-in for the Nimbus alarm system's DLL (Nimbus2.DLL, or Nimbus3.DLL when built with
 * -DNIMBUS_VERSION=3), for running FactoryTalk2Nimbus under Mono on Linux (App.config maps the
 * DLL names to it). SetCommandEntry appends each command it gets as a line
 * "Nimbus2.DLL<TAB>queue<TAB>command" to the file that the environment variable
 * NIMBUS_STUB_RECORD names (default /tmp/nimbus-stub-record.txt) and returns success.
 */
#include <stdio.h>
#include <stdlib.h>

#ifndef NIMBUS_VERSION
#define NIMBUS_VERSION 2
#endif

int SetCommandEntry(const char *szCommand, int iCommandQueue)
{
    const char *file = getenv("NIMBUS_STUB_RECORD");
    FILE *f = fopen(file && *file ? file : "/tmp/nimbus-stub-record.txt", "a");
    if (!f) return 0;
    fprintf(f, "Nimbus%d.DLL\t%d\t%s\n", NIMBUS_VERSION, iCommandQueue, szCommand ? szCommand : "");
    fclose(f);
    return 1;
}
