#!/bin/sh
# Runs the Brinefen agent as the system daemon (started by brinefen.service).
echo $$ > "{{PIDFILE_PATH}}/brinefen-agent.pid"
exec "{{APP_IMAGE_PATH}}" --daemon "$@"
