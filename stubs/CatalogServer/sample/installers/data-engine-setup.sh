#!/bin/sh
# Sample installer of the stand-in catalog: the Data Engine update (nothing to change on this machine).
echo "Data Engine 5.2.0 installed"
