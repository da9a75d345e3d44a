# Puts the stand-ins for outside code (built into stubs/bin/ with the solution) underneath the
# client: source it from the repo root, ". stubs/env.sh", then start the client with mono.
# STANDIN_STATE keeps its value if already set; the stand-ins' state files go there.
if [ -n "$BASH_SOURCE" ]; then
    STUBS_BIN="$(cd "$(dirname "$BASH_SOURCE")" && pwd)/bin"
else
    STUBS_BIN="$PWD/stubs/bin"
fi
export STANDIN_DLL="$STUBS_BIN/StandIns.dll"
export LD_LIBRARY_PATH="$STUBS_BIN${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$STUBS_BIN:$PATH"
export MONO_IOMAP=all
# The COM stand-in calls into the runtime from a native call; preemptive suspend keeps that safe.
export MONO_THREADS_SUSPEND=preemptive
export STANDIN_STATE="${STANDIN_STATE:-${TMPDIR:-/tmp}/telvovo-standins}"
