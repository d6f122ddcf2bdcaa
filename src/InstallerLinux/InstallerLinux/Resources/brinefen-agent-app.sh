#!/bin/sh
# Runs the Brinefen agent's user application (started by the XDG autostart entry).
exec "{{APP_IMAGE_PATH}}" --app "$@"
