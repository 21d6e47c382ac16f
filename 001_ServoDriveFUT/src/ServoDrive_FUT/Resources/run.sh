#!/bin/sh
# W3 boot script version 1.0
cd /home/data/firmware
./W3_LinuxBoot &
