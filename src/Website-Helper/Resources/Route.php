<?php
class Route
{
    private static $routes = array();
    private static $pathNotFound = null;

    public static function init()
    {
        self::$routes = array();
        self::$pathNotFound = null;
    }

    public static function add($expression, $function)
    {
        self::$routes[] = array('expression' => '/' . trim($expression, '/'), 'function' => $function);
    }

    public static function add404($function)
    {
        self::$pathNotFound = $function;
    }

    public static function run()
    {
        $path = urldecode(parse_url($_SERVER['REQUEST_URI'], PHP_URL_PATH));
        $basepath = rtrim(RouteConfig::get('basepath'), '/');
        if ($basepath != '' && strpos($path, $basepath) === 0) $path = substr($path, strlen($basepath));
        $path = '/' . trim($path, '/');

        foreach (self::$routes as $route)
        {
            if (preg_match('#^' . $route['expression'] . '$#', $path, $matches))
            {
                array_shift($matches);
                return call_user_func_array($route['function'], $matches);
            }
        }

        if (self::$pathNotFound) return call_user_func(self::$pathNotFound, $path);
    }
}
