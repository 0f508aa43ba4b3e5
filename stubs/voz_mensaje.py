#!/usr/bin/env python3
# Sustituto sencillo del script de voz voz_mensaje.py: no habla, imprime la línea que diría.
# Buzón Welleria lo lanza como: <Python> voz_mensaje.py "<texto>" --tipo default
import argparse

parser = argparse.ArgumentParser(description="Sustituto del script de voz de Buzón Welleria")
parser.add_argument("texto")
parser.add_argument("--tipo", default="default")
args = parser.parse_args()
print("[voz " + args.tipo + "] " + args.texto, flush=True)
