"binding set"
