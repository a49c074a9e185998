#!/usr/bin/env bash
# The station's printer: Debian's cups-pdf as a CUPS queue, made the default printer, so whatever the
# program prints comes out as a PDF file.
#   scripts/cups-pdf.sh start   - starts cupsd when it is not running, adds the queue $CUPS_PDF_QUEUE
#                                 (default AutoTraqPDF) with its own cups-pdf settings writing the PDFs
#                                 into $CUPS_PDF_DIR (default /tmp/autotraq-pdf), makes it the default
#   scripts/cups-pdf.sh stop    - removes that queue, its settings and the folder
set -euo pipefail
queue="${CUPS_PDF_QUEUE:-AutoTraqPDF}"
dir="${CUPS_PDF_DIR:-/tmp/autotraq-pdf}"
conf="/etc/cups/cups-pdf-$queue.conf"

start() {
  if ! lpstat -r 2>/dev/null | grep -q "is running"; then
    cupsd
    for _ in $(seq 1 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
  fi
  mkdir -p "$dir"
  chmod 1777 "$dir"
  # cups-pdf reads cups-pdf-<name>.conf for a queue whose address is cups-pdf:/<name>
  printf "Out %s\nLabel 0\n" "$dir" > "$conf"
  lpadmin -p "$queue" -E -v "cups-pdf:/$queue" -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd 2>/dev/null
  lpadmin -d "$queue"
  lpoptions -d "$queue" >/dev/null
  echo "Default printer $queue: PDFs in $dir"
}

stop() {
  lpadmin -x "$queue" 2>/dev/null || true
  rm -f "$conf"
  rm -rf "$dir"
}

case "${1:-}" in
  start) start ;;
  stop) stop ;;
  *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
