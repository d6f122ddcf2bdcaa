#!/bin/sh
# Removes all that the Brinefen agent installer made.
exec >> /tmp/brinefen.uninstall.log 2>&1
echo "$(date) Uninstalling the Brinefen agent from {{INSTALL_PATH}}"
systemctl stop brinefen
systemctl disable brinefen
rm -fv /etc/systemd/system/brinefen.service
systemctl daemon-reload
rm -fv /etc/xdg/autostart/brinefen-app.desktop /usr/bin/brinefen /usr/local/bin/brinefen
rm -rf /var/tmp/velopack/BrinefenAgent "{{INSTALL_PATH}}"
echo "$(date) Brinefen agent uninstalled"
