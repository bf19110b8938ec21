#!/usr/bin/env python3
# Stand-in for the CAD batch program, which can't be had here: it reads the task file, fails when the part
# file is missing, and writes each export into outDir holding the format, the part and the expressions.
import json, os, sys
t = json.load(open(sys.argv[1]))
if not os.path.isfile(t["part"]): sys.exit("no part: " + t["part"])
for fmt, name in t["exports"].items():
    with open(os.path.join(t["outDir"], name), "w") as f:
        f.write("\n".join([fmt, t["part"]] + ["%s=%s" % e for e in t["expressions"].items()]) + "\n")
