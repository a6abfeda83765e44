// STAND-IN: the Node.js half of the EdgeJs stand-in (../Edge.cs). It reads JSON lines from
// stdin and answers on stdout: "compile" turns code into a function, "call" calls one with
// (input, callback), "return" answers a .NET function that JavaScript called ("invoke").
// As in Edge, require in the code resolves from this edge folder.
var readline = require('readline');

// Console output of the code goes to stderr so that it cannot break the channel.
var write = process.stdout.write.bind(process.stdout);
process.stdout.write = process.stderr.write.bind(process.stderr);

var funcs = {};
var waiting = {};
var nextId = 0;

function send(message) {
    write(JSON.stringify(message) + '\n');
}

// .NET functions arrive as {"$func": id} and become functions (data, callback).
function fromClr(value) {
    if (value && typeof value === 'object') {
        if (typeof value.$func === 'number') {
            return function (data, callback) {
                var id = ++nextId;
                waiting[id] = callback || function () {};
                send({ type: 'invoke', id: id, func: value.$func, input: data });
            };
        }
        Object.keys(value).forEach(function (key) { value[key] = fromClr(value[key]); });
    }
    return value;
}

readline.createInterface({ input: process.stdin }).on('line', function (line) {
    var message = JSON.parse(line);
    if (message.type === 'return') {
        var callback = waiting[message.id];
        delete waiting[message.id];
        callback(message.error ? new Error(message.error) : null, message.result);
        return;
    }
    var reply = function (error, result) {
        send({ type: 'result', id: message.id, error: error ? String(error) : null, result: result });
    };
    try {
        if (message.type === 'compile') {
            funcs[message.id] = new Function('require', message.input)(require);
            reply(null, message.id);
        } else {
            funcs[message.func](fromClr(message.input), reply);
        }
    } catch (e) {
        reply(e);
    }
}).on('close', function () {
    process.exit(0);
});
