# Sourced by test.sh and start.sh: installs what the agent and its stand-ins need, builds them,
# starts the stand-ins and stops them, by process id, when the calling script exits.

install_missing() {
  if ! command -v mono xvfb-run samba samba-tool ldapsearch cert-sync > /dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete xvfb samba-ad-dc ldap-utils
  fi
}

wait_for_port() {
  for _ in $(seq 120); do
    (echo > "/dev/tcp/127.0.0.1/$1") 2> /dev/null && return 0
    sleep 0.5
  done
  echo "Nothing listens on port $1" >&2
  return 1
}

stop_stand_ins() {
  kill "${api_pid:-}" 2> /dev/null || true
  if [ -n "${dc_pid:-}" ]; then
    kill -- -"$dc_pid" 2> /dev/null || true
    # Samba's processes finish writing to its folder before they end.
    for _ in $(seq 20); do
      pgrep -g "$dc_pid" > /dev/null || break
      sleep 0.5
    done
  fi
  rm -rf "$work" || true
}

work=$(mktemp -d)
trap stop_stand_ins EXIT

# The backend's stand-in keeps uploads in $MIGRATION_API_UPLOADS, by default stubs/MigrationApi/uploads.
start_stand_ins() {
  dotnet build tests/EntraMigrationAgent.Tests
  dotnet build stubs/MigrationApi
  export MIGRATION_API_URL=http://127.0.0.1:5080
  export MIGRATION_API_UPLOADS=${MIGRATION_API_UPLOADS:-$PWD/stubs/MigrationApi/uploads}
  dotnet stubs/MigrationApi/bin/Debug/net10.0/MigrationApi.dll --urls "$MIGRATION_API_URL" \
    --contentRoot "$PWD/stubs/MigrationApi" --UploadFolder "$MIGRATION_API_UPLOADS" &
  api_pid=$!
  dc_pid=$(stubs/ad-dc/start-dc.sh "$work/ad")
  for port in 5080 389 636; do
    wait_for_port "$port"
  done
}
