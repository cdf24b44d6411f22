"""Stands in for the BrineZo tools, the product's separate Python package that the recipes come
from, when the README's start runs the program here (stubs/start.sh links it into the user
site-packages of DIR's HOME). Only its command line, brinezo.cli.main, is here: see cli.py."""
