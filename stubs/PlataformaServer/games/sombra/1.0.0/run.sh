#!/bin/sh
# Juego de muestra (stand-in de un juego real): anota sus argumentos y sigue vivo un rato.
echo "$@" > "${TMPDIR:-/tmp}/plataforma-sombra-args.txt"
sleep 60
