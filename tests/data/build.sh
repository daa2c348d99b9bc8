#!/bin/sh
# Builds the sample binaries and their PDBs with Debian's clang, lld and llvm-pdbutil
# (apt-get install clang lld llvm).
# clang -cc1 and lld-link's /pdbsourcepath: and /pdbaltpath: keep the building machine's paths out.
set -e
cd "$(dirname "$0")"
cc="clang -cc1 -emit-obj -gcodeview -debug-info-kind=constructor -fdebug-compilation-dir=.
    -fms-extensions -fms-compatibility -fms-compatibility-version=19.20 -std=c++17"
link="lld-link /nodefaultlib /debug /pdbaltpath:%_PDB% /pdbsourcepath:."
$cc -triple x86_64-pc-windows-msvc -o lib.obj lib.cpp
$cc -triple x86_64-pc-windows-msvc -o main.obj main.cpp
$cc -triple i686-pc-windows-msvc -o lib32.obj lib32.cpp
$link /dll /noentry /pdb:lib.pdb /out:lib.dll lib.obj
$link /entry:main /subsystem:console /pdb:main.pdb /out:main.exe main.obj lib.lib
$link /machine:x86 /dll /noentry /pdb:lib32.pdb /out:lib32.dll lib32.obj
llvm-pdbutil yaml2pdb -pdb=env.pdb env.yaml
rm -f ./*.obj ./*.lib
