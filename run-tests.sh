#!/usr/bin/env bash
# Builds the whole suite and runs every test under Mono; ends with "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
# Mono keeps the event log in files only when told where (EventLog.WriteEntry is a no-op otherwise).
export MONO_EVENTLOG_TYPE="${MONO_EVENTLOG_TYPE:-local:$HOME/.mono/eventlog}"
# Azurite's table service on 127.0.0.1:10002 (UseDevelopmentStorage=true) for GALLANIX.RALDEZO.Common's analytics,
# unless it already runs.
if command -v azurite-table >/dev/null 2>&1 && ! (exec 3<>/dev/tcp/127.0.0.1/10002) 2>/dev/null; then
    azurite_data=$(mktemp -d)
    azurite-table --tableHost 127.0.0.1 --tablePort 10002 --location "$azurite_data" --silent &
    azurite_pid=$!
    trap 'kill "$azurite_pid" 2>/dev/null; wait "$azurite_pid" 2>/dev/null; rm -rf "$azurite_data"' EXIT
fi
dotnet build OutlookAssistant.sln -c Release -nologo -v q || exit 1
# Give a just-started Azurite up to 30 s to listen.
for _ in $(seq 30); do
    [ -z "${azurite_pid:-}" ] || (exec 3<>/dev/tcp/127.0.0.1/10002) 2>/dev/null && break
    sleep 1
done
log=$(mktemp)
# One test at a time: tests share the client's static settings, the stand-ins' port and pipe
# names, and Mono's AppDomain creation (Ninject's extension scan) is not safe in parallel.
mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Release/Tests.dll -noshadow -parallel none "$@" | tee "$log"
status=${PIPESTATUS[0]}
summary=$(grep -E "Total: [0-9]+" "$log" | tail -1)
rm -f "$log"
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<< "$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<< "$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<< "$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<< "$summary")
echo "Tests: $((total - failed - skipped)) passed, $((failed + errors)) failed"
exit $status
