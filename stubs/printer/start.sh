#!/usr/bin/env bash
# Printer stand-in: CUPS with a PDF queue. Starts cupsd when it is not running, adds the queue
# "SeldaRo" on the cups-pdf backend and points cups-pdf's output at one fixed folder, where every
# printout lands as a PDF. Prints that folder's path.
set -e
out=/var/spool/cups-pdf/SeldaRo
mkdir -p "$out"
chmod 1777 "$out"
conf=/etc/cups/cups-pdf.conf
if ! grep -qx "Out $out" "$conf"; then
  sed -i -e '/^#\?Out /d' "$conf"
  echo "Out $out" >> "$conf"
fi
pgrep -x cupsd >/dev/null || cupsd
for _ in $(seq 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
lpadmin -p SeldaRo -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
echo "$out"
