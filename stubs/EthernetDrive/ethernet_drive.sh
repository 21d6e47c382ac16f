#!/usr/bin/env bash
# Stand-in for the Ethernet drive that the SOLRADEX tool updates over FTP: Debian's pyftpdlib
# with the drive's login (user/password) and its firmware folders, under ROOT/fs.
#   ethernet_drive.sh IP ROOT                          the drive with its folders, at IP
#   ethernet_drive.sh IP ROOT --boot TFTP_IP BOOT_IP   a drive without its folders: an empty FTP
#       root at IP until it has fetched 1_DFU_FTP.bin and SBL_V1.0.bin from the tool's TFTP
#       server at TFTP_IP, then its folders at BOOT_IP, its boot-mode address
set -e
ip=$1 root=$2
if [ "$3" = "--boot" ]; then
  mkdir -p "$root/empty" "$root/boot"
  /usr/bin/python3 -m pyftpdlib -i "$ip" -p 21 -d "$root/empty" -u user -P password -w &
  empty=$!
  trap 'kill $empty 2>/dev/null; exit 0' TERM INT
  for f in 1_DFU_FTP.bin SBL_V1.0.bin; do
    until curl -sf -m 5 "tftp://$4/$f" -o "$root/boot/$f"; do sleep 1; done
    echo "ethernet drive: $f loaded over TFTP"
  done
  kill $empty
  wait $empty || true
  ip=$5
fi
mkdir -p "$root/fs/ALL" "$root/fs/AMIC110" "$root/fs/FPGA" "$root/fs/DSP"
exec /usr/bin/python3 -m pyftpdlib -i "$ip" -p 21 -d "$root/fs" -u user -P password -w
