Published by &_METAUSER
