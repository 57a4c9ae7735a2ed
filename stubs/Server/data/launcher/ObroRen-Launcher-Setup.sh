#!/bin/sh
# Stand-in for the ObroRen launcher installer: it only leaves a trace beside itself that it ran.
echo "ObroRen launcher installer stand-in ran: $0" | tee "$0.log"
