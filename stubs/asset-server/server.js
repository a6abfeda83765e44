// STAND-IN for the asset server's change-notice endpoint, which can't be run here.
// Usage: node server.js <port>. Listens on 127.0.0.1 and serves
// /content/dam.companion.notification.json?id=<id>:
//   POST with a notice {"type", "path", "userId"} as its JSON body queues it for that id;
//   GET without a Cookie header answers 401; with one, it answers the next notice queued for
//   that id, or {"success": false, "reason": "timeout"} when none is queued.
var http = require('http');
var url = require('url');

var queues = {};

http.createServer(function (request, response) {
    var parsed = url.parse(request.url, true);
    var id = parsed.query.id;
    var body = '';
    request.on('data', function (chunk) { body += chunk; });
    request.on('end', function () {
        if (parsed.pathname !== '/content/dam.companion.notification.json' || !id) {
            response.writeHead(404);
            response.end();
            return;
        }
        var queue = queues[id] = queues[id] || [];
        if (request.method === 'POST') {
            queue.push(JSON.parse(body));
            response.writeHead(200);
            response.end();
        } else if (!request.headers.cookie) {
            response.writeHead(401);
            response.end();
        } else {
            var notification = queue.shift();
            response.writeHead(200, { 'Content-Type': 'application/json' });
            response.end(JSON.stringify(notification ?
                { success: true, namespace: 'dam', notification: notification } :
                { success: false, reason: 'timeout' }));
        }
    });
}).listen(parseInt(process.argv[2], 10), '127.0.0.1');
