#!/usr/bin/env bash
# Stand-in runner: builds the stand-ins for the download host + accounts service (StubHost), the game
# client (BrileTec.Client) and the Studio editor (AldetoStudio), starts StubHost on 127.0.0.1 and runs
# the launcher (console view) against it.
#   stubs/run.sh [launcher args...]     host in the background, launcher in the foreground
#   stubs/run.sh --host-only            only the host, in the foreground
# Env: STUB_ARGS (extra StubHost options, e.g. "--version 1.1.0 --mandatory false"),
#      PROFILE (launcher profile root, default /tmp/briletec-profile), STUB_WORK (build/work dir),
#      LAUNCHER_ARTIFACTS (optional --artifacts-path for building the launcher).
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
WORK="${STUB_WORK:-${TMPDIR:-/tmp}/briletec-stubs}"
ART="$WORK/artifacts"
PORT=8787
read -r -a EXTRA <<< "${STUB_ARGS:-}"
for ((i = 0; i < ${#EXTRA[@]}; i++)); do
  if [[ "${EXTRA[$i]}" == "--port" ]]; then PORT="${EXTRA[$((i + 1))]}"; fi
done
BASE="http://127.0.0.1:$PORT"

echo "== building stand-ins into $ART"
mkdir -p "$WORK"
for p in StubHost StubClient StubStudio; do
  dotnet build "$ROOT/stubs/$p" -c Release --artifacts-path "$ART" -nologo > "$WORK/build.log" 2>&1 \
    || { cat "$WORK/build.log"; echo "building $p failed"; exit 1; }
done
rm -rf "$WORK/client" "$WORK/studio"
cp -r "$ART/bin/StubClient/release" "$WORK/client"
cp -r "$ART/bin/StubStudio/release" "$WORK/studio"
HOST=(dotnet "$ART/bin/StubHost/release/StubHost.dll" --client "$WORK/client" --studio-dir "$WORK/studio" "${EXTRA[@]}")

if [[ "${1:-}" == "--host-only" ]]; then
  exec "${HOST[@]}"
fi

LOG="$WORK/stubhost.log"
"${HOST[@]}" > "$LOG" 2>&1 &
HOST_PID=$!
trap 'kill "$HOST_PID" 2>/dev/null || true' EXIT
for _ in $(seq 1 60); do
  if curl -sf "$BASE/latest-version.json" > /dev/null; then break; fi
  if ! kill -0 "$HOST_PID" 2>/dev/null; then echo "StubHost stopped:"; cat "$LOG"; exit 1; fi
  sleep 0.5
done
curl -sf "$BASE/latest-version.json" > /dev/null || { echo "StubHost did not answer on $BASE"; cat "$LOG"; exit 1; }
echo "== StubHost on $BASE (pid $HOST_PID, log $LOG)"
grep -m1 "^pairing code:" "$LOG" || true
echo "   more pairing codes: curl $BASE/pair"

printf '{"repo":"%s"}\n' "$BASE" > "$WORK/launcher.json"
export WELLATEC_CONFIG="$WORK/launcher.json"
export WELLATEC_ACCOUNTS_URL="$BASE"
cd "$ROOT"
set +e
RUN_OPTS=()
if [[ -n "${LAUNCHER_ARTIFACTS:-}" ]]; then RUN_OPTS=(--artifacts-path "$LAUNCHER_ARTIFACTS"); fi
dotnet run --project src/Launcher -f net10.0 "${RUN_OPTS[@]}" -- --no-gui --profile-root "${PROFILE:-/tmp/briletec-profile}" "$@"
exit $?
