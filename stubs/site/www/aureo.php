<!doctype html>
<html lang="en"><head><meta charset="utf-8"><title>AUREO</title></head>
<body><h1>AUREO</h1></body></html>
