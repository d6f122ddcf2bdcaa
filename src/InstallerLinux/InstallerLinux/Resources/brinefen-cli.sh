#!/bin/sh
# The brinefen command: passes its arguments on to the Brinefen agent.
exec "{{APP_IMAGE_PATH}}" "$@"
