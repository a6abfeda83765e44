// STAND-IN for the local proxy backend that the application hosts in Node.js (the real
// init_proxy.js serves the asset server's content, transfers and web pages). It lets the
// library's NodeBackend and Proxy run: it logs every action it receives through onMsg, answers
// init, checklogin, changeconfig and stop, and starts an HTTP server on 127.0.0.1 where a POST to
// /<handler> (onProgress, onSync, onEvent, ...) calls that handler with the request's JSON body,
// which stands for the proxy's own activity.
var http = require('http');

var handlers = null;
var server = null;
var root = null;
var cacheRoot = null;

function report(name, data) {
    if (handlers) {
        handlers.onMsg({ level: 2, message: name + ' ' + JSON.stringify(data) });
    }
}

function serve(request, response) {
    var body = '';
    request.on('data', function (chunk) { body += chunk; });
    request.on('end', function () {
        var handler = handlers[request.url.substring(1)];
        if (request.method !== 'POST' || typeof handler !== 'function') {
            response.writeHead(404);
            response.end();
            return;
        }
        handler(body ? JSON.parse(body) : null, function () {
            response.writeHead(200);
            response.end();
        });
    });
}

exports.callProxy = function (info, callback) {
    var data = info.data;
    if (info.action === 'init') {
        handlers = data;
        root = data.root;
        report('init', data);
        server = http.createServer(serve).listen(data.port, '127.0.0.1', function () {
            handlers.onEvent({ event: 'webserver', data: { url: 'http://127.0.0.1:' + data.port } });
            callback();
        });
        return;
    }
    report(info.action === 'event' ? data.eventName : info.action, info.action === 'event' ? data.data : data);
    if (info.action === 'event' && data.eventName === 'checklogin') {
        var login = data.data;
        if (login.cookies && login.cookies.length > 0) {
            handlers.onEvent({ event: 'loggedin', data: { url: login.host, content: root, cache: cacheRoot || root } });
        } else {
            handlers.onEvent({ event: 'unauthorized', data: { url: login.host } });
        }
    } else if (info.action === 'changeconfig' && data.cacheRoot !== undefined) {
        cacheRoot = data.cacheRoot;
    } else if (info.action === 'stop') {
        server.close(function () { callback(); });
        return;
    }
    callback();
};
