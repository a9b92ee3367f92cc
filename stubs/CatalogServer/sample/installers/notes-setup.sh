#!/bin/sh
# Sample installer of the stand-in catalog: "installs" Notes by creating its identifying file.
mkdir -p "$HOME/.local/share/CatalogSample/Notes" && echo "Notes 1.0.0" > "$HOME/.local/share/CatalogSample/Notes/notes.txt"
