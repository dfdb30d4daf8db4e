<!doctype html>
<html lang="en"><head><meta charset="utf-8"><title>AUREO (dev)</title></head>
<body><h1>AUREO (dev)</h1></body></html>
