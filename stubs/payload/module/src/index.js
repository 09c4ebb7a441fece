// Sample @zenlania/contagem-api module as shipped in its own .tgz (entries under package/).
'use strict';
exports.version = require('../package.json').version;
