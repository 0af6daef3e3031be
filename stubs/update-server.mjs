// Stand-in for the update server updates.example: serves a folder (updates.json, downloads/…) over
// HTTPS on 127.0.0.1:443. Usage: node update-server.mjs FOLDER CERT.pem KEY.pem
import https from 'node:https';
import fs from 'node:fs';
import path from 'node:path';

const [dir, cert, key] = process.argv.slice(2);
const root = path.resolve(dir);
https.createServer({ cert: fs.readFileSync(cert), key: fs.readFileSync(key) }, (req, res) => {
  const file = path.join(root, decodeURIComponent(new URL(req.url, 'https://updates.example').pathname));
  fs.readFile(file, (err, data) => {
    if (err || !file.startsWith(root + path.sep)) { res.writeHead(404); res.end(); return; }
    res.writeHead(200, { 'Content-Length': data.length });
    res.end(data);
    console.log(req.method, req.url, data.length);
  });
}).listen(443, '127.0.0.1', () => console.log('serving', root, 'on https://127.0.0.1:443'));
